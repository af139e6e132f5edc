/*
 * Serves an unauthenticated JSON report on feed replication health, and replies with status 500
 * when any error is detected. The handler reads a ReplicationHealth snapshot from a static
 * LazyCached value shared by all requests. GetCurrent builds that snapshot: it derives overall
 * client and server status from recent executions and log messages, then calls GetDetail to fill
 * per-replication incoming and outgoing lists. When this instance is not an incoming replication
 * target, the handler also writes the system sync status. The cached feed list is read by
 * GetCurrent, and a request with dbcache=false drops it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Privobex.Data;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api;

[JsonSourceGenerationOptions(
    UseStringEnumConverter = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
)]
[JsonSerializable(typeof(ReplicationHealthHandler.ReplicationHealth))]
public partial class ReplicationHealthJsonContext : JsonSerializerContext
{
}






/// <summary>Returns the health of feed replication in JSON format</summary>
[Privobex.Web.PageFree.AuthenticationNotRequired]
[Privobex.Licensing.LicenseNotRequired]
[CanonicalUrl("/health/replication")]
public class ReplicationHealthHandler : SimpleAsyncHandler
{
    /// <summary>
    /// Snapshot built by GetCurrent and reused across requests. dbcache=false does not invalidate
    /// it; that only affects the feed list below.
    /// </summary>
    private static readonly LazyCached<ReplicationHealth> replicationStatus = new(ReplicationHealth.GetCurrent);

    /// <summary>
    /// Every feed from DB.Feeds_GetFeeds(false), wrapped as Feed objects. GetCurrent reads it only
    /// to decide whether any feed has an active replication configuration.
    /// </summary>
    private static readonly LazyCached<IList<Feed>> feeds = new(
        () => DB.Feeds_GetFeeds(false).Select(f => Feed.GetFeed(f))
            .ToList()
    );

    protected override Task ProcessRequestAsync(AhHttpContext context)
    {
        context.Response.ContentType = "application/json";

        // The writer buffers its output and flushes it when disposed at method exit, which is
        // after the status code further down has been set.
        using var jsonWriter = new Utf8JsonWriter(context.Response.OutputStream, new JsonWriterOptions { Indented = true } );

        // The match is case-insensitive. It clears only the feed list, so the next GetCurrent run
        // reloads feeds from the database.
        if (string.Equals(context.Request.QueryString["dbcache"], "false", StringComparison.InvariantCultureIgnoreCase))
            feeds.Invalidate();

        bool systemError = false;

        jsonWriter.WriteStartObject();

        var overallStatus = replicationStatus.Value;

        // Either error text counts. GetCurrent's catch block also fills ServerError, so a failed
        // status check is reported as a system error too.
        systemError = !string.IsNullOrWhiteSpace(overallStatus.ServerError) || !string.IsNullOrWhiteSpace(overallStatus.ClientError);

        // The `?.` followed by `== true` treats a null LastSyncStatus as no error. Only a status
        // whose text begins with "Error" sets the flag.
        if (ProGetConfig.Replication.IncomingReplication == false && ProGetConfig.Replication.LastSyncStatus?.StartsWith("Error") == true)
        {
            systemError = true;
        }

        jsonWriter.WritePropertyName("replicationStatus");

        if (overallStatus != null)
        {
            // The source-generated context writes enums as strings and leaves out null properties.
            // As a result, ClientError disappears when the status is OK, and empty client lists
            // are omitted. Property names are kept exactly as declared.
            jsonWriter.WriteRawValue(JsonSerializer.Serialize(overallStatus, ReplicationHealthJsonContext.Default.ReplicationHealth), skipInputValidation: false);
        }
        else
        {
            jsonWriter.WriteNullValue();
        }

        // This object is present only when incoming replication is switched off, which matches the
        // condition used for the error check above.
        if (ProGetConfig.Replication.IncomingReplication == false)
        {
            jsonWriter.WritePropertyName("systemReplicationStatus");
            jsonWriter.WriteStartObject();
            jsonWriter.WriteString("status", ProGetConfig.Replication.LastSyncStatus);
            jsonWriter.WriteString("lastSync", WUtil.FormatUtcDateTime(ProGetConfig.Replication.LastSyncDate, DateTimeFormat.Full));
            jsonWriter.WriteEndObject();
        }

        jsonWriter.WriteEndObject();

        // The body is still written in full; only the status code tells an error report apart from
        // a healthy one.
        if (systemError) context.Response.StatusCode = 500;

        return Task.CompletedTask;
    }




    /// <summary>Class used to transport individual or massed collection of results to Json</summary> 
    public sealed class ReplicationHealth
    {
        /// <summary>
        /// Only GetCurrent creates instances. Both lists start empty, so they serialize as [] even
        /// if GetDetail fails or finds nothing.
        /// </summary>
        private ReplicationHealth()
        {
            this.incoming = [];
            this.outgoing = [];
        }

        public string ServerStatus { get; private set; }

        public string ServerError { get; private set; }

        public string ClientStatus { get; private set; }

        public string ClientError { get; private set; }

        public List<ReplicationDetail> incoming { get; set; }

        public List<ReplicationDetail> outgoing { get; set; }

        /// <summary>
        /// If no feed has an active replication configuration, both status pairs stay null and are
        /// omitted from the JSON. Any exception is turned into a server error, so the handler
        /// always gets an object back.
        /// </summary>
        public static ReplicationHealth GetCurrent()
        {
            var health = new ReplicationHealth();

            try
            {
                var replications = DB.FeedReplications_GetReplications()
                    .Where(r => r.Draft_Indicator == false)
                    .ToList();

                // Feeds of outgoing replications are judged by execution records, which decide
                // ClientStatus. Feeds of incoming replications are judged by log messages, which
                // decide ServerStatus.
                var clientFeedIds = replications
                    .Where(r => r.Configuration.Direction == ReplicationDirection.Outgoing)
                    .SelectMany(r => r.Configuration.FeedIds)
                    .ToHashSet();

                var serverFeedIds = replications
                    .Where(r => r.Configuration.Direction == ReplicationDirection.Incoming)
                    .SelectMany(r => r.Configuration.FeedIds)
                    .ToHashSet();
                var feedsWithActiveConfigRaw = feeds.Value;

                var feedsWithActiveConfig = feedsWithActiveConfigRaw.Where(f => f.HasActiveReplicationConfiguration).ToSortedList(f => f.FeedId);

                if (feedsWithActiveConfig.Count > 0)
                {
                    // get the status of the most recent execution for each replication job
                   
                    var clientStatuses = DB.Executions_GetExecutions(eO_Count: 200, eO_ExecutionType_Code: "S")
                        .GroupBy((e => e.Feed_Id.GetValueOrDefault()))
                        .Select(g => g.Aggregate((e1, e2) => e1.Start_Date > e2.Start_Date ? e1 : e2))
                        .Where(e => e.ExecutionStatus_Code == "E")
                        .Where(e => clientFeedIds.Contains(e.Feed_Id.GetValueOrDefault()))
                        .OrderBy(e => e.Feed_Name)
                        .ToList();

                    // clientStatuses takes the 200 most recent executions of type "S" and groups
                    // them by feed, with a null feed id counted as 0. It keeps the latest
                    // execution per feed by Start_Date; on a tie, the later item in the sequence
                    // wins. A feed is reported only when that latest execution has status "E" and
                    // the feed belongs to an outgoing replication. Example: a feed with an E run
                    // at 10:00 and an S run at 11:00 is not reported.
                    if (clientStatuses.Count == 0)
                    {
                        health.ClientStatus = "OK";
                    }
                    else
                    {
                        health.ClientStatus = "Error";
                        // Feed names are sorted, for example "Error in alpha, beta".
                        health.ClientError = "Error in " + string.Join(", ", clientStatuses.Select(e => e.Feed_Name));
                    }

                    var now = DateTime.UtcNow;
                    // The error window is two minutes, compared against UtcNow.
                    var errorPeriod = new TimeSpan(0, 2, 0);

                    // This takes the 200 most recent level-30 "Feed Replication" error messages
                    // and keeps the newest per feed, limited to feeds of incoming replications. A
                    // feed counts only if that message is at most two minutes old. Example: if the
                    // newest message was logged three minutes ago, ServerStatus is "OK".
                    var serverStatuses = DB.LogMessages_GetMessages(eO_Count: 200, eO_ErrorsOnly: true, eO_ErrorType: "Feed Replication", eO_Level: 30)
                        .GroupBy((m => m.Feed_Id.GetValueOrDefault()))
                        .Select(m => m.Aggregate((m1, m2) => m1.Logged_Date > m2.Logged_Date ? m1 : m2))
                        .Where(m => serverFeedIds.Contains(m.Feed_Id.GetValueOrDefault()))
                        .Where(m => (now.Subtract(m.Logged_Date) <= errorPeriod))
                         .OrderBy(e => e.Feed_Name)
                        .ToList();

                    if (serverStatuses.Count == 0)
                    {
                        health.ServerStatus = "OK";
                    }
                    else
                    {
                        health.ServerStatus = "Error";
                        health.ServerError = "Error in " + string.Join(", ", serverStatuses.Select(m => m.Feed_Name));
                    }
                }

                // This runs even when no feed has an active configuration. It reloads replications
                // itself and also drops those whose configuration fails validation.
                health.GetDetail();
            }
            catch (Exception ex)
            {
                // An exception here may come from GetDetail, in which case the incoming and
                // outgoing lists keep the entries added before the throw.
                health.ServerStatus = "Error";
                health.ServerError = "Error checking status: " + ex.Message;
            }

            return health;

        }
        /// <summary>
        /// Adds one ReplicationDetail per valid, non-draft replication. Incoming feeds list the
        /// nodes connected to them, while outgoing feeds report their latest execution and
        /// destination.
        /// </summary>
        private void GetDetail()
        {
            var epoch = DateTime.UtcNow;
            // A node whose last connection is more than one day old is reported as "Warning",
            // whatever its other flags say.
            var yesterday = epoch.Subtract(TimeSpan.FromDays(1));

            var replications = DB.FeedReplications_GetReplications().Where(r => r.Draft_Indicator == false && r.Configuration.Validate().IsValid);

            var edgeNodes = DB.ReplicationClients_GetClients();

            foreach (var replication in replications.Where(r => r.Configuration.Direction == ReplicationDirection.Incoming))
            {
                var theseFeeds = new ReplicationDetail();

                theseFeeds.mode = replication.Configuration.GetMode().ToString();

                for (var i = 0; i < replication.Configuration.FeedIds.Length; i++)
                {
                    var thisFeedDetail = new ReplicationFeedDetail();

                    var thisFeed = new FeedId(replication.Configuration.FeedIds[i]);

                    thisFeedDetail.feed = thisFeed.Name;

                    // Nodes are matched to the feed by id and split by EdgeNode_Indicator:
                    // non-edge nodes go under clients, and edge nodes go under edgeNodes.
                    var thisFeedClients = edgeNodes.Where(c => c.Feed_Id == thisFeed.Id).ToList();

                    if (thisFeedClients.Count > 0)
                    {
                        var masterNodes = thisFeedClients.Where(c => c.EdgeNode_Indicator == false).ToList();

                        if (masterNodes.Count > 0)
                        {
                            // Each list is created only when it has entries, so a feed with no
                            // nodes of that kind omits the property from the JSON.
                            thisFeedDetail.clients = [];

                            foreach (var masterNode in masterNodes)
                            {
                                // A node connected within the last day is "Executing" if it has
                                // not completed, "Error" if its error flag is true, and "Success"
                                // otherwise. Example: a node last seen 30 hours ago is "Warning".
                                var lastMasterStatus = !(masterNode.LastConnection_Date < yesterday)
                                    ? masterNode.Completed_Indicator == false ? "Executing" : masterNode.Error_Indicator == true ? "Error" : "Success"
                                    : "Warning";

                                // For these nodes the client name falls back to the IP address,
                                // whereas edge nodes report the name and IP address in separate
                                // fields.
                                thisFeedDetail.clients.Add(new ReplicationClient { client = masterNode.Client_Name ?? masterNode.IPAddress_Text, status = lastMasterStatus, lastReplicationDate = WUtil.FormatUtcDateTime(masterNode.LastConnection_Date, DateTimeFormat.Full) });
                            }
                        }

                        var edges = thisFeedClients.Where(c => c.EdgeNode_Indicator == true).ToList();

                        if (edges.Count > 0)
                        {
                            thisFeedDetail.edgeNodes = [];

                            foreach (var edge in edges)
                            {
                                var lastEdgeStatus = !(edge.LastConnection_Date < yesterday)
                                    ? edge.Completed_Indicator == false ? "Executing" : edge.Error_Indicator == true ? "Error" : "Success"
                                    : "Warning";

                                thisFeedDetail.edgeNodes.Add(new ReplicationClient { client = edge.Client_Name, ipAddress = edge.IPAddress_Text, status = lastEdgeStatus, lastReplicationDate = WUtil.FormatUtcDateTime(edge.LastConnection_Date, DateTimeFormat.Full) });
                            }
                        }
                    }

                    theseFeeds.feeds.Add(thisFeedDetail);
                }

                incoming.Add(theseFeeds);
            }

            foreach (var replication in replications.Where(r => r.Configuration.Direction == ReplicationDirection.Outgoing))
            {
                var theseFeeds = new ReplicationDetail();

                theseFeeds.mode = replication.Configuration.GetMode().ToString();

                for (var i = 0; i < replication.Configuration.FeedIds.Length; i++)
                {
                    var thisFeedDetail = new ReplicationFeedDetail();

                    var thisFeed = new FeedId(replication.Configuration.FeedIds[i]);
                    // Remote names pair with FeedIds by index. Example: with three feeds and
                    // RemoteFeedNames ["x"], feeds two and three fall back to their own names. A
                    // null array behaves the same way, because the comparison with null is false.
                    var destinationFeed = i < replication.Configuration.RemoteFeedNames?.Length
                        ? replication.Configuration.RemoteFeedNames[i]
                        : thisFeed.Name;

                    thisFeedDetail.feed = thisFeed.Name;
                    thisFeedDetail.destinationFeed = destinationFeed;
                    thisFeedDetail.destinationUrl = replication.Configuration.RemoteUrl;

                    // This fetches the single most recent execution of any type for this
                    // replication and feed.
                    var lastExecution = DB.Executions_GetExecutions(eO_Count: 1, eO_ExecutionType_Code: null, eO_FeedReplication_Id: replication.FeedReplication_Id, eO_Feed_Id: thisFeed.Id)
                        .FirstOrDefault();

                    // When no execution exists but the replication has a LastRun_Date, the feed is
                    // treated as still running and reported with that date.
                    if (lastExecution == null)
                    {
                        if (replication.LastRun_Date == null)
                        {
                            thisFeedDetail.status = "Not yet replicated";
                        }
                        else
                        {
                            thisFeedDetail.lastReplicationDate = WUtil.FormatUtcDateTime(replication.LastRun_Date, DateTimeFormat.Full);
                            thisFeedDetail.status = "Executing";
                        }
                    }
                    else
                    {
                        thisFeedDetail.lastReplicationDate = WUtil.FormatUtcDateTime(lastExecution.Start_Date, DateTimeFormat.Full);
                        // Run state X or P means "Executing". Otherwise the status code decides: S
                        // is "Success", W is "Warning", and any other code is "Error".
                        thisFeedDetail.status = lastExecution == null ? "Error" : lastExecution.ExecutionRunState_Code switch
                        {
                            "X" => "Executing",
                            "P" => "Executing",
                            _ => lastExecution.ExecutionStatus_Code switch
                            {
                                "S" => "Success",
                                "W" => "Warning",
                                _ => "Error"
                            }
                        };
                    }

                    theseFeeds.feeds.Add(thisFeedDetail);
                }

                outgoing.Add(theseFeeds);
            }
        }
    }

    /// <summary>Converts a replication result into .NET object that -- when serialized -- will create correct JSON object</summary>
    public sealed class ReplicationDetail
    {
        /// <summary>
        /// Starts with an empty feeds list so the GetDetail loops can add to it directly.
        /// </summary>
        public ReplicationDetail()
        {
            this.feeds = [];
        }

        public string mode { get; set; }

        public List<ReplicationFeedDetail> feeds { get; set; }
    }

    /// <summary>Converts a feed replication result into .NET object that -- when serialized -- will create correct JSON object</summary>
    public sealed class ReplicationFeedDetail
    {
        public string feed { get; set; }

        /// <summary>
        /// destinationFeed and destinationUrl are set only for outgoing feeds.
        /// </summary>
        public string destinationFeed { get; set; }

        public string destinationUrl { get; set; }

        /// <summary>
        /// lastReplicationDate and status are set only for outgoing feeds, while incoming feeds
        /// fill clients and edgeNodes instead.
        /// </summary>
        public string lastReplicationDate { get; set; }

        public string status { get; set; }

        public List<ReplicationClient> clients { get; set; }

        public List<ReplicationClient> edgeNodes { get; set; }
    }

    /// <summary>Converts a client replication result into .NET object that -- when serialized -- will create correct JSON object</summary>
    public sealed class ReplicationClient
    {
        public string client { get; set; }

        /// <summary>
        /// Set only for edge nodes, so it is omitted for master clients.
        /// </summary>
        public string ipAddress { get; set; }

        public string status { get; set; }

        public string lastReplicationDate { get; set; }
    }
}
