/*
 * Builds a JSON health report on the response stream. The report covers the application name, a
 * database check made by loading the feed list, installed extensions, license validity, version
 * numbers, process start time and the background service state. It can also cover task runner
 * schedules and always ends with replication health. Each check writes its properties in a fixed
 * order and sets a shared local flag when it fails; once the body is written, that flag turns the
 * response into HTTP 500. The static feed cache is shared with the nested ReplicationHealth
 * builder, which reads it and also aggregates executions, log messages and client records into
 * nested objects serialized by Newtonsoft.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

#nullable enable

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api;

[Privobex.Licensing.LicenseNotRequired]
[CanonicalUrl("/health/json")]
[AuthenticationNotRequired]
internal sealed class HealthHandler : SimpleAsyncHandler
{
    /// <summary>
    /// Process start time as milliseconds since the Unix epoch, computed once when the type is
    /// initialized and reported as startTime on every request.
    /// </summary>
    public static readonly long StartupTime = GetStartupTime();

    private static long GetStartupTime()
    {
        using var process = Process.GetCurrentProcess();
        var startTime = process.StartTime;
        // Converting to UTC before subtracting the UTC epoch keeps the result independent of the
        // server's local time zone.
        var timestamp = startTime.ToUniversalTime() - DateTime.UnixEpoch;
        // Integer division truncates sub-millisecond ticks; for example, 15,000,009 ticks become
        // 1500 ms.
        return timestamp.Ticks / TimeSpan.TicksPerMillisecond;
    }

    /// <summary>
    /// Null when the assembly carries no informational version attribute, in which case
    /// versionNumber is written as JSON null. PublicationOnly lets racing first calls each run the
    /// factory, with one result kept; an exception is not cached and is retried on the next read.
    /// </summary>
    private static readonly Lazy<string?> versionNumber = new(
        () => typeof(HealthHandler).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion,
        LazyThreadSafetyMode.PublicationOnly
    );

    private static readonly Lazy<string> releaseNumber = new(
        () => typeof(HealthHandler).Assembly.GetName().Version!.ToString(3),
        LazyThreadSafetyMode.PublicationOnly
    );

    /// <summary>
    /// Holds the replication report behind a LazyCached wrapper built on GetCurrent. Unlike feeds,
    /// nothing in this handler invalidates it.
    /// </summary>
    private static readonly LazyCached<ReplicationHealth?> replicationStatus = new(ReplicationHealth.GetCurrent);

    /// <summary>
    /// Every feed row returned for the No argument, wrapped by Feed.GetFeed. Reading Value doubles
    /// as the database check and also feeds the replication report.
    /// </summary>
    private static readonly LazyCached<IList<Feed>> feeds = new(() => DB.Feeds_GetFeeds(YNIndicator.No)
#pragma warning disable CS8604 // Possible null reference argument.
        .Select(f => Feed.GetFeed(f))
#pragma warning restore CS8604 // Possible null reference argument.
        .ToList()
    );

    protected override Task ProcessRequestAsync(AhHttpContext context) => ProcessJsonHealthRequestAsync(context);

    /// <summary>
    /// Public and static so the same report can be produced for any context, not only through this
    /// handler's override.
    /// </summary>
    public static async Task ProcessJsonHealthRequestAsync(AhHttpContext context)
    {
        context.Response.ContentType = "application/json";
        // The writer is disposed when the method returns. That disposal closes the StreamWriter it
        // wraps and flushes the buffered JSON to the output stream.
        using var jsonWriter = new JsonTextWriter(new StreamWriter(context.Response.OutputStream, PrivobexLib.UTF8Encoding))
        {
            Formatting = Formatting.Indented
        };

        // Only a dbcache value equal to "false", in any letter case, invalidates the feed cache
        // before it is read below. Any other value, or no value, leaves the cache alone.
        if (string.Equals(context.Request.QueryString["dbcache"], "false", StringComparison.InvariantCultureIgnoreCase))
        {
            feeds.Invalidate();
        }

        var serverError = false;

        await jsonWriter.WriteStartObjectAsync();

        await jsonWriter.WritePropertyNameAsync("applicationName");
        await jsonWriter.WriteValueAsync("ProGet");

        try
        {
            // The value itself is discarded; the read is only there to force the database query so
            // that any failure lands in the catch below.
            _ = feeds.Value;
            await jsonWriter.WritePropertyNameAsync("databaseStatus");
            await jsonWriter.WriteValueAsync("OK");
            await jsonWriter.WritePropertyNameAsync("databaseStatusDetails");
            await jsonWriter.WriteNullAsync();
        }
        catch (Exception ex)
        {
            await jsonWriter.WritePropertyNameAsync("databaseStatus");
            await jsonWriter.WriteValueAsync("Error");
            await jsonWriter.WritePropertyNameAsync("databaseStatusDetails");
            // The exception message is written as the detail and the response becomes 500, but the
            // remaining checks still run.
            await jsonWriter.WriteValueAsync(ex.Message);
            serverError = true;
        }

        await jsonWriter.WritePropertyNameAsync("extensionsInstalled");
        await jsonWriter.WriteStartObjectAsync();
        // Each extension becomes one property keyed by its name, with its version string as the
        // value.
        foreach (var ext in ExtensionsManager.GetExtensions())
        {
            await jsonWriter.WritePropertyNameAsync(ext.Name);
            await jsonWriter.WriteValueAsync(ext.Version.ToString());
        }
        await jsonWriter.WriteEndObjectAsync();

        var license = LicensingInformation.Current;
        await jsonWriter.WritePropertyNameAsync("licenseStatus");
        // An invalid license reports Error with the key status description and forces a 500. A
        // valid one writes OK with a null detail.
        if (!license.IsValid)
        {
            await jsonWriter.WriteValueAsync("Error");
            await jsonWriter.WritePropertyNameAsync("licenseStatusDetail");
            await jsonWriter.WriteValueAsync(license.LicenseKeyStatusDescription);
            serverError = true;
        }
        else
        {
            await jsonWriter.WriteValueAsync("OK");
            await jsonWriter.WritePropertyNameAsync("licenseStatusDetail");
            await jsonWriter.WriteNullAsync();
        }

        await jsonWriter.WritePropertyNameAsync("versionNumber");
        await jsonWriter.WriteValueAsync(versionNumber.Value);
        await jsonWriter.WritePropertyNameAsync("releaseNumber");
        await jsonWriter.WriteValueAsync(releaseNumber.Value);

        await jsonWriter.WritePropertyNameAsync("startTime");
        await jsonWriter.WriteValueAsync(StartupTime);

        var serviceInfo = await ProGetServiceMessenger.GetStatusAsync();
        await jsonWriter.WritePropertyNameAsync("serviceStatus");
        // Any state other than Running counts as an error. The detail below carries the error text
        // only in that case and is null otherwise.
        await jsonWriter.WriteValueAsync(serviceInfo.Status == ExtendedServiceStatus.Running ? "OK" : "Error");
        if (serviceInfo.Status != ExtendedServiceStatus.Running)
        {
            serverError = true;
        }
        await jsonWriter.WritePropertyNameAsync("serviceStatusDetail");
#pragma warning disable CS8604 // Possible null reference argument.
        await jsonWriter.WriteValueAsync(serviceInfo.Status != ExtendedServiceStatus.Running ? serviceInfo.ErrorText : null);
#pragma warning restore CS8604 // Possible null reference argument.

        // Task runner checks are opt-in: they run only when includeTaskRunners equals "true", in
        // any letter case.
        var includeTaskRunners = string.Equals(context.Request.QueryString["includeTaskRunners"], "true", StringComparison.InvariantCultureIgnoreCase);
        if (includeTaskRunners)
        {
            var taskMissingNextRunTime = false;
            var taskMissedNextRunTimeBadly = false;
            var taskRunnerDetail = new StringBuilder();

            var taskRunners = await ProGetServiceMessenger.GetExecuterStatusAsync();
            // Each runner is classified by how far its next run time lies in the past. Take a
            // check at 12:00. A runner due at 11:45 is 15 minutes late and gives Warn. One due at
            // 11:25 is 35 minutes late and gives Error plus a 500. One due at 11:55 adds nothing.
            // A runner with no next run time gives Warn.
            foreach (var tr in taskRunners)
            {
                if (!tr.NextRunTime.HasValue)
                {
                    taskMissingNextRunTime = true;
#pragma warning disable CS8629
                    taskRunnerDetail.AppendLine($"{tr.TaskRunnerName} does not have a next run time.");
#pragma warning restore CS8629
                }
                else if (tr.NextRunTime.Value <= DateTime.UtcNow.AddMinutes(-30))
                {
                    taskMissedNextRunTimeBadly = true;
                    serverError = true;
#pragma warning disable CS8629
                    taskRunnerDetail.AppendLine($"{tr.TaskRunnerName} was not run at last scheduled time {((DateTime?)tr.NextRunTime.Value.DateTime).FormatUtcDateTime(DateTimeFormat.Full)} and requires a service restart.");
#pragma warning restore CS8629
                }
                else if (tr.NextRunTime.Value <= DateTime.UtcNow.AddMinutes(-10))
                {
                    taskMissingNextRunTime = true;
#pragma warning disable CS8629
                    taskRunnerDetail.AppendLine($"{tr.TaskRunnerName} was not run at last scheduled time {((DateTime?)tr.NextRunTime.Value.DateTime).FormatUtcDateTime(DateTimeFormat.Full)}.");
#pragma warning restore CS8629
                }
            }

            await jsonWriter.WritePropertyNameAsync("taskRunnerStatus");
            // Error takes precedence over Warn, and Warn over OK. Only the badly missed case set
            // serverError above.
            await jsonWriter.WriteValueAsync(taskMissedNextRunTimeBadly ? "Error" : taskMissingNextRunTime ? "Warn" : "OK");
            await jsonWriter.WritePropertyNameAsync("taskRunnerDetail");
            // An empty builder means no runner had a problem, so the detail is written as null
            // instead of an empty string.
            await jsonWriter.WriteValueAsync(taskRunnerDetail.ToString().NullIf(string.Empty));
        }

        var repInfo = replicationStatus.Value;
        await jsonWriter.WritePropertyNameAsync("replicationStatus");
        if (repInfo != null)
        {
            // The report is serialized on its own and injected as raw JSON. Its indentation
            // therefore does not line up with the outer object, but the output is still valid
            // JSON.
            await jsonWriter.WriteRawValueAsync(JsonConvert.SerializeObject(repInfo, Formatting.Indented));
        }
        else
        {
            await jsonWriter.WriteNullAsync();
        }

        await jsonWriter.WriteEndObjectAsync();

        if (serverError)
            context.Response.StatusCode = 500;
    }

    /// <summary>
    /// The replication part of the report. Client status comes from feeds in outgoing replications
    /// and server status from feeds in incoming ones. The incoming and outgoing lists give per-feed
    /// detail and are serialized under their own lowercase property names.
    /// </summary>
    private sealed class ReplicationHealth
    {
        private ReplicationHealth()
        {
            this.incoming = [];
            this.outgoing = [];
        }

        [JsonProperty(PropertyName = "serverStatus")]
        public string? ServerStatus { get; private set; }
        [JsonProperty(PropertyName = "serverError")]
        public string? ServerError { get; private set; }

        [JsonProperty(PropertyName = "clientStatus")]
        public string? ClientStatus { get; private set; }
        [JsonProperty(PropertyName = "clienterror")]
        public string? ClientError { get; private set; }

        public List<ReplicationDetail> incoming { get; set; }
        public List<ReplicationDetail> outgoing { get; set; }

        /// <summary>
        /// Never returns null as written, because failures are caught and recorded on the returned
        /// instance. Client and server status stay null when no feed has an active replication
        /// configuration.
        /// </summary>
        public static ReplicationHealth? GetCurrent()
        {
            var info = new ReplicationHealth();
            try
            {
                var feedReplications = DB.FeedReplications_GetReplications()
                    .Where(r => r.Draft_Indicator == false)
                    .ToList();

                // Feed IDs covered by outgoing replications, which this server acts as a client
                // for. The set removes duplicates across configurations.
                var clients = feedReplications
                    .Where(r => r.Configuration.Direction == ReplicationDirection.Outgoing)
                    .SelectMany(r => r.Configuration.FeedIds)
                    .ToHashSet();

                // Feed IDs covered by incoming replications, which this server serves.
                var servers = feedReplications
                    .Where(r => r.Configuration.Direction == ReplicationDirection.Incoming)
                    .SelectMany(r => r.Configuration.FeedIds)
                    .ToHashSet();

                // Feeds are sorted by ID here; only the count is used, and it gates both status
                // checks.
                var feeds = HealthHandler.feeds.Value.Where(f => f.HasActiveReplicationConfiguration).ToSortedList(f => f.FeedId);
                if (feeds.Count > 0)
                {
                    // Keeps the newest of the last 200 fetched executions per feed, with a missing
                    // feed ID grouped as 0. On equal start dates Aggregate keeps the later
                    // element. A feed is reported when its newest run has status code "E" and it
                    // belongs to an outgoing replication.
                    var runs = DB.Executions_GetExecutions(200, null, null, null, "S")
                        .GroupBy(e => e.Feed_Id.GetValueOrDefault())
                        .Select(g => g.Aggregate((e1, e2) => e1.Start_Date > e2.Start_Date ? e1 : e2))
                        .Where(e => e.ExecutionStatus_Code == "E")
                        .Where(e => clients.Contains(e.Feed_Id.GetValueOrDefault()))
                        .OrderBy(e => e.Feed_Name)
                        .ToList();
                    if (runs.Count == 0)
                    {
                        info.ClientStatus = "OK";
                    }
                    else
                    {
                        info.ClientStatus = "Error";
                        info.ClientError = "Error in " + string.Join(", ", runs.Select(e => e.Feed_Name));
                    }

                    var now = DateTime.UtcNow;
                    // A served feed counts as failing only if its newest matching log message is
                    // at most two minutes old.
                    var errorPeriod = new TimeSpan(0, 2, 0);

                    // Keeps the newest of up to 200 fetched replication log messages per feed,
                    // limited to incoming feeds. For example, with now at 12:00, a newest message
                    // at 11:59 is one minute old and lists the feed, while one at 11:57 is three
                    // minutes old and does not.
                    var logs = DB.LogMessages_GetMessages(200, YNIndicator.Yes, "Feed Replication", 30)
                        .GroupBy(m => m.Feed_Id.GetValueOrDefault())
                        .Select(m => m.Aggregate((m1, m2) => m1.Logged_Date > m2.Logged_Date ? m1 : m2))
                        .Where(m => servers.Contains(m.Feed_Id.GetValueOrDefault()))
                        .Where(m => (now - m.Logged_Date) <= errorPeriod)
                        .OrderBy(m => m.Feed_Name)
                        .ToList();
                    if (logs.Count == 0)
                    {
                        info.ServerStatus = "OK";
                    }
                    else
                    {
                        info.ServerStatus = "Error";
                        info.ServerError = "Error in " + string.Join(", ", logs.Select(m => m.Feed_Name));
                    }
                }

                // Fills the incoming and outgoing detail lists; an exception thrown there is also
                // caught below.
                info.GetDetail();
            }
            catch (Exception ex)
            {
                // Any failure, including a database error while reading the shared feed cache, is
                // reported as a server error. Whatever detail entries were already added stay in
                // the lists.
                info.ServerStatus = "Error";
                info.ServerError = "Error checking status: " + ex.Message;
            }

            return info;
        }

        /// <summary>
        /// Builds one detail entry per non-draft replication whose configuration validates,
        /// incoming ones first, then outgoing. Every per-feed entry is added even when it carries
        /// no client or status data.
        /// </summary>
        private void GetDetail()
        {
            var now = DateTime.UtcNow;
            // Client connections older than this cutoff are shown as Warning, whatever their
            // completion or error flags.
            var oneDayAgo = now.Subtract(System.TimeSpan.FromDays(1));
            var replications = DB.FeedReplications_GetReplications().Where(r => r.Draft_Indicator == false && r.Configuration.Validate().IsValid);
            var clients = DB.ReplicationClients_GetClients();

            foreach (var repConfig in replications.Where(r => r.Configuration.Direction == ReplicationDirection.Incoming))
            {
                var detail = new ReplicationDetail();
                detail.mode = repConfig.Configuration.GetMode().ToString();

                for (var i = 0; i < repConfig.Configuration.FeedIds.Length; i++)
                {
                    var feed = new ReplicationFeedDetail();

                    var thisFeed = new FeedId(repConfig.Configuration.FeedIds[i]);

                    feed.feed = thisFeed.Name;

                    // Clients are matched by feed ID only, against all client records loaded once
                    // above.
                    var repClients = clients.Where(c => c.Feed_Id == thisFeed.Id).ToList();
                    if (repClients.Count > 0)
                    {
                        // Records with EdgeNode_Indicator false are listed as clients and those
                        // with true as edge nodes. A record with a null indicator appears in
                        // neither list.
                        var serverNodes = repClients.Where(c => c.EdgeNode_Indicator == false).ToList();
                        if (serverNodes.Count > 0)
                        {
                            // The list is created only when there are entries, so an empty list
                            // stays null and is left out of the JSON.
                            feed.clients = [];
                            foreach (var c in serverNodes)
                            {
                                string status;
                                if (c.LastConnection_Date >= oneDayAgo)
                                {
                                    // Within the last day, a connection not marked complete is
                                    // Executing, one with the error flag is Error, and anything
                                    // else is Success.
                                    status = c.Completed_Indicator == false ? "Executing" : c.Error_Indicator == true ? "Error" : "Success";
                                }
                                else
                                {
                                    status = "Warning";
                                }
                                feed.clients.Add(
                                    new ReplicationClient
                                    {
                                        client = c.Client_Name ?? c.IPAddress_Text,
                                        status = status,
                                        lastReplicationDate = c.LastConnection_Date.FormatUtcDateTime(DateTimeFormat.Full)
                                    }
                                );
                            }
                        }

                        var edgeNodes = repClients.Where(c => c.EdgeNode_Indicator == true).ToList();
                        if (edgeNodes.Count > 0)
                        {
                            feed.edgeNodes = [];
                            foreach (var c in edgeNodes)
                            {
                                string status;
                                if (c.LastConnection_Date >= oneDayAgo)
                                {
                                    status = c.Completed_Indicator == false ? "Executing" : c.Error_Indicator == true ? "Error" : "Success";
                                }
                                else
                                {
                                    status = "Warning";
                                }
                                // Edge nodes report the name and IP address as separate fields;
                                // the name may be null.
                                feed.edgeNodes.Add(
                                    new ReplicationClient
                                    {
                                        client = c.Client_Name,
                                        ipAddress = c.IPAddress_Text,
                                        status = status,
                                        lastReplicationDate = c.LastConnection_Date.FormatUtcDateTime(DateTimeFormat.Full)
                                    }
                                );
                            }
                        }
                    }
                    detail.feeds.Add(feed);
                }
                this.incoming.Add(detail);
            }

            foreach (var repConfig in replications.Where(r => r.Configuration.Direction == ReplicationDirection.Outgoing))
            {
                var detail = new ReplicationDetail();
                detail.mode = repConfig.Configuration.GetMode().ToString();

                for (var i = 0; i < repConfig.Configuration.FeedIds.Length; i++)
                {
                    var feed = new ReplicationFeedDetail();

                    var thisFeed = new FeedId(repConfig.Configuration.FeedIds[i]);
                    // The remote feed name is matched by position. For example, with three feed
                    // IDs and two remote names, the third feed falls back to its own local name.
                    var destinationFeed = i < (repConfig.Configuration.RemoteFeedNames?.Length ?? 0)
                        ? repConfig.Configuration.RemoteFeedNames![i]
                        : thisFeed.Name;

                    feed.feed = thisFeed.Name;
                    feed.destinationFeed = destinationFeed;
                    feed.destinationUrl = repConfig.Configuration.RemoteUrl;

                    // Fetches only the newest execution for this replication and feed, one query
                    // per feed.
                    var lastRun = DB.Executions_GetExecutions(1, null, null, null, null, repConfig.FeedReplication_Id, thisFeed.Id).FirstOrDefault();
                    if (lastRun == null)
                    {
                        // With no execution record, a replication that has never run reads "Not
                        // yet replicated". One with a last run date is shown as Executing with
                        // that date.
                        if (repConfig.LastRun_Date == null)
                        {
                            feed.status = "Not yet replicated";
                        }
                        else
                        {
                            feed.lastReplicationDate = repConfig.LastRun_Date.FormatUtcDateTime(DateTimeFormat.Full);
                            feed.status = "Executing";
                        }
                    }
                    else
                    {
                        feed.lastReplicationDate = ((DateTime?)lastRun.Start_Date).FormatUtcDateTime(DateTimeFormat.Full);
                        // Run states P and X map to Executing. States E, A, T and D map to Success
                        // for status S and to Warning for status W. Every other combination,
                        // including an unknown run state, maps to Error.
                        feed.status =
                            lastRun switch
                            {
                                { ExecutionRunState_Code: "P" or "X" } => "Executing",
                                { ExecutionRunState_Code: "E" or "A" or "T" or "D", ExecutionStatus_Code: "S" } => "Success",
                                { ExecutionRunState_Code: "E" or "A" or "T" or "D", ExecutionStatus_Code: "W" } => "Warning",
                                _ => "Error"
                            };
                    }

                    detail.feeds.Add(feed);
                }
                this.outgoing.Add(detail);
            }
        }
    }

    /// <summary>
    /// One replication configuration in the report: its mode and one entry per feed it covers.
    /// </summary>
    private sealed class ReplicationDetail
    {
        public ReplicationDetail()
        {
            // The list is created up front so GetDetail can add feeds without a null check.
            this.feeds = [];
        }

        public string? mode { get; set; }
        public List<ReplicationFeedDetail> feeds { get; set; }
    }

    /// <summary>
    /// Per-feed replication detail. Null fields are omitted, so incoming entries carry client and
    /// edge-node lists, outgoing entries carry the destination and status, and feed is always
    /// written.
    /// </summary>
    private sealed class ReplicationFeedDetail
    {
        public string? feed { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? destinationFeed { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? destinationUrl { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? lastReplicationDate { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? status { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<ReplicationClient>? clients { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<ReplicationClient>? edgeNodes { get; set; }
    }

    /// <summary>
    /// One connected client or edge node. No null handling is set here, so a missing ipAddress on a
    /// server node is written as null.
    /// </summary>
    private sealed class ReplicationClient
    {
        public string? client { get; set; }
        public string? ipAddress { get; set; }
        public string? status { get; set; }
        public string? lastReplicationDate { get; set; }
    }
}
