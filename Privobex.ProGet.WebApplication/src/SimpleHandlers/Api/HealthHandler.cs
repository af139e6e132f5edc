/*
 * Serves an anonymous, license-free JSON health report at /health covering the database, installed
 * extensions, license, version numbers, process start time, the background service and feed
 * replication. The feed list and replication health are held in LazyCached fields shared by all
 * requests, and the replication check reads that same cached feed list. The request handler writes
 * one JSON object in a fixed order and tracks a single error flag. The flag turns the response
 * into HTTP 500 when the database, license or service check fails. Replication problems are
 * reported in the body but never change the status code.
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
using System.Web;
using Privobex;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.IO;
using Privobex.Licensing;
using Privobex.Licensing.IonFormat.Readers;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.UI.Configurations.Feeds;
using Privobex.ProGet.WebApplication.UI.WebFC.Tables;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api
{
    /// <summary>
    /// Mapped to /health and exempt from both license and authentication checks, so any caller can
    /// read the report.
    /// </summary>
    [CanonicalUrl("/health")]
    [LicenseNotRequired]
    [AuthenticationNotRequired]
    internal sealed class HealthHandler : SimpleAsyncHandler
    {
        /// <summary>
        /// Computed once when the type is initialised, so every request reports the same start time
        /// for this process.
        /// </summary>
        public static readonly long StartupTime = GetStartupTime();

        /// <summary>
        /// PublicationOnly lets concurrent first readers each run the factory, but only one result
        /// is kept and exceptions are not cached. The value is null when the assembly has no
        /// informational version attribute, and null is then written to the JSON.
        /// </summary>
        private static readonly Lazy<string> versionNumber = new Lazy<string>(() => typeof(HealthHandler).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion, LazyThreadSafetyMode.PublicationOnly);
        private static readonly Lazy<string> releaseNumber = new Lazy<string>(() => typeof(HealthHandler).Assembly.GetName().Version.ToString(3), LazyThreadSafetyMode.PublicationOnly);
        private static readonly LazyCached<ReplicationHealth> replicationStatus = new LazyCached<ReplicationHealth>(ReplicationHealth.GetCurrent);
        /// <summary>
        /// Loads the non-obsolete feeds and wraps each record as a Feed. Reading this value also
        /// serves as the database probe in ProcessRequestAsync.
        /// </summary>
        private static readonly LazyCached<IList<Privobex.ProGet.Feeds.Feed>> feeds = new LazyCached<IList<Privobex.ProGet.Feeds.Feed>>(() => DB.Feeds_GetFeeds(includeObsolete: false).Select(f => Privobex.ProGet.Feeds.Feed.GetFeed(f, null)).ToList());

        protected override async Task ProcessRequestAsync(AhHttpContext context)
        {
            context.Response.ContentType = "application/json";

            // Disposing the writer at the end of the block flushes the buffered JSON into the
            // response stream.
            using (var writer = new JsonTextWriter(new StreamWriter(context.Response.OutputStream, PrivobexLib.UTF8Encoding)) { Formatting = Formatting.Indented })
            {
                // Only a dbcache value of "false" (any letter case) clears the cached feed list,
                // forcing the next read to hit the database. The cached replication status is not
                // cleared by this flag.
                if (string.Equals(context.Request.QueryString["dbcache"], "false", StringComparison.InvariantCultureIgnoreCase))
                    feeds.Invalidate();

                var error = false;

                writer.WriteStartObject();
                writer.WritePropertyName("applicationName");
                writer.WriteValue("ProGet");

                try
                {
                    // The list itself is not used here; the read only proves the database answers.
                    // Any exception is reported as a database error with its message.
                    var feedList = feeds.Value;
                    writer.WritePropertyName("databaseStatus");
                    writer.WriteValue("OK");

                    writer.WritePropertyName("databaseStatusDetails");
                    writer.WriteNull();
                }
                catch (Exception ex)
                {
                    writer.WritePropertyName("databaseStatus");
                    writer.WriteValue("Error");

                    writer.WritePropertyName("databaseStatusDetails");
                    writer.WriteValue(ex.Message);

                    error = true;
                }

                writer.WritePropertyName("extensionsInstalled");
                writer.WriteStartObject();
                // Each extension name becomes a property key, and its version string becomes the
                // value.
                foreach (var extension in ExtensionsManager.GetExtensions())
                {
                    writer.WritePropertyName(extension.Name);
                    writer.WriteValue(extension.Version.ToString());
                }
                writer.WriteEndObject();

                var licenseInfo = LicensingInformation.Current;
                writer.WritePropertyName("licenseStatus");
                // An invalid license writes "Error" plus the key status description and sets the
                // error flag. A valid one writes "OK" with a null detail.
                if (!licenseInfo.IsValid)
                {
                    writer.WriteValue("Error");
                    writer.WritePropertyName("licenseStatusDetail");
                    writer.WriteValue(licenseInfo.LicenseKeyStatusDescription);
                    error = true;
                }
                else
                {
                    writer.WriteValue("OK");
                    writer.WritePropertyName("licenseStatusDetail");
                    writer.WriteNull();
                }

                writer.WritePropertyName("versionNumber");
                writer.WriteValue(versionNumber.Value);
                
                writer.WritePropertyName("releaseNumber");
                writer.WriteValue(releaseNumber.Value);

                writer.WritePropertyName("startTime");
                writer.WriteValue(StartupTime);

                // The service status comes from an awaited call. Anything other than Running
                // counts as an error, and only in that case is ErrorText written as the detail.
                var serviceStatus = await ProGetServiceMessenger.GetStatusAsync();
                writer.WritePropertyName("serviceStatus");
                writer.WriteValue(serviceStatus.Status == ExtendedServiceStatus.Running ? "OK" : "Error");
                if (serviceStatus.Status != ExtendedServiceStatus.Running)
                    error = true;

                writer.WritePropertyName("serviceStatusDetail");
                writer.WriteValue(serviceStatus.Status != ExtendedServiceStatus.Running ? serviceStatus.ErrorText : null);

                // GetCurrent catches its own exceptions and returns an object on every path.
                // Failures therefore appear inside this property rather than in the error flag.
                var replStat = replicationStatus.Value;
                writer.WritePropertyName("replicationStatus");
                if (replStat != null)
                    writer.WriteRawValue(JsonConvert.SerializeObject(replStat, Formatting.Indented));
                else
                    writer.WriteNull();

                writer.WriteEndObject();

                // The status code is set only after the whole body has been written, so the body
                // is the same shape for healthy and failing servers.
                if (error)
                    context.Response.StatusCode = 500;
            }
        }

        /// <summary>
        /// Returns the process start as milliseconds since the Unix epoch in UTC. For example, a
        /// difference of 2.5 seconds is 25,000,000 ticks, and dividing by 10,000 ticks per
        /// millisecond gives 2500.
        /// </summary>
        private static long GetStartupTime()
        {
            using (var process = Process.GetCurrentProcess())
            {
                var startTime = process.StartTime.ToUniversalTime();
                var difference = startTime - DateTime.UnixEpoch;
                return difference.Ticks / TimeSpan.TicksPerMillisecond;
            }
        }

        /// <summary>
        /// Serialised as the replicationStatus value. Summary statuses are set by GetCurrent, and
        /// the incoming and outgoing lists are filled by GetDetail.
        /// </summary>
        private sealed class ReplicationHealth
        {
            private ReplicationHealth()
            {
                // Both lists start empty so GetDetail can append to them and they serialise as []
                // when nothing matches.
                this.incoming = new List<ReplicationDetail>();
                this.outgoing = new List<ReplicationDetail>();
            }
            [JsonProperty(PropertyName = "serverStatus")]
            public string ServerStatus { get; private set; }
            [JsonProperty(PropertyName = "serverError")]
            public string ServerError { get; private set; }
            [JsonProperty(PropertyName = "clientStatus")]
            public string ClientStatus { get; private set; }
            [JsonProperty(PropertyName = "clienterror")]
            public string ClientError { get; private set; }
            /// <summary>
            /// Unlike the status properties, these two have no JsonProperty and serialise under
            /// their own names.
            /// </summary>
            public List<ReplicationDetail> incoming { get; set; }
            public List<ReplicationDetail> outgoing { get; set; }

            /// <summary>
            /// Computes summary client and server statuses from recent executions and log messages,
            /// then fills the per-replication detail. Any exception becomes a server error on the
            /// returned object instead of escaping.
            /// </summary>
            public static ReplicationHealth GetCurrent()
            {
                var status = new ReplicationHealth();
                try
                {
                    // Draft replications are excluded from every set built below.
                    var replications = DB.FeedReplications_GetReplications()
                        .Where(r => (bool)r.Draft_Indicator == false).ToList();

                    // Feed IDs of Servers-direction replications go into "clients" and those of
                    // Clients-direction replications into "servers". These sets decide which
                    // failures count toward ClientStatus and which toward ServerStatus.
                    var clients = replications.Where(r => r.Configuration.Direction == ReplicationDirection.Servers).SelectMany(r => r.Configuration.FeedIds).ToHashSet();
                    var servers = replications.Where(r => r.Configuration.Direction == ReplicationDirection.Clients).SelectMany(r => r.Configuration.FeedIds).ToHashSet();

                    // Only the count is used. With no actively replicating feed, ClientStatus and
                    // ServerStatus stay null, but GetDetail still runs.
                    var replicationFeeds = feeds.Value.Where(f => f.HasActiveReplicationConfiguration).ToSortedList(f => f.FeedId);
                    if (replicationFeeds.Count > 0)
                    {
                        // Keeps the newest execution per feed, with a null feed mapping to 0. A
                        // feed is bad when that newest execution has status "E" and the feed is in
                        // the client set. For example, runs at 10:00 with "E" and 10:05 with "S"
                        // leave only the "S" run, so the feed is healthy. When start dates are
                        // equal, Aggregate keeps the later-seen entry.
                        var badClients = DB.Executions_GetExecutions(200, null, null, null, "S", null, null)
                            .GroupBy(e => e.Feed_Id ?? 0)
                            .Select(g => g.Aggregate((e1, e2) => e1.Start_Date > e2.Start_Date ? e1 : e2))
                            .Where(e => e.ExecutionStatus_Code == "E" && clients.Contains(e.Feed_Id ?? 0))
                            .OrderBy(e => e.Feed_Name)
                            .ToList();

                        if (badClients.Count == 0)
                        {
                            status.ClientStatus = "OK";
                        }
                        else
                        {
                            status.ClientStatus = "Error";
                            status.ClientError = "Error in " + string.Join(", ", badClients.Select(e => e.Feed_Name));
                        }

                        // The same now is used for every message, so all messages are judged
                        // against a single cutoff.
                        var now = DateTime.UtcNow;
                        var errorPeriod = TimeSpan.FromMinutes(2);

                        // Keeps the newest log message per feed and flags the feed only if it is
                        // in the server set and that message is at most two minutes older than
                        // now. A message logged 90 seconds ago counts; one logged 3 minutes ago
                        // does not.
                        var badServers = DB.LogMessages_GetMessages(200, true, "Feed Replication", 30, null, null)
                            .GroupBy(m => m.Feed_Id ?? 0)
                            .Select(m => m.Aggregate((m1, m2) => m1.Logged_Date > m2.Logged_Date ? m1 : m2))
                            .Where(m => servers.Contains(m.Feed_Id ?? 0) && now.Subtract(m.Logged_Date) <= errorPeriod)
                            .OrderBy(m => m.Feed_Name)
                            .ToList();

                        if (badServers.Count == 0)
                        {
                            status.ServerStatus = "OK";
                        }
                        else
                        {
                            status.ServerStatus = "Error";
                            status.ServerError = "Error in " + string.Join(", ", badServers.Select(m => m.Feed_Name));

                        }
                    }
                    // Runs inside the try, so a failure here overwrites any earlier ServerStatus
                    // with the error text. Entries already added to incoming or outgoing remain.
                    status.GetDetail();
                }
                catch (Exception ex)
                {
                    // Only the server fields are set, so a ClientStatus computed before the
                    // failure is kept.
                    status.ServerStatus = "Error";
                    status.ServerError = "Error checking status: " + ex.Message;
                }
                return status;
            }

            /// <summary>
            /// Queries replications and clients again rather than using the cached feed list. It
            /// appends one ReplicationDetail per Clients-direction replication to incoming, and one
            /// per Servers-direction replication to outgoing.
            /// </summary>
            void GetDetail()
            {
                // A client whose last connection is older than one day from now is reported as
                // "Warning" regardless of its indicators.
                DateTime warningLimit = DateTime.UtcNow.Subtract(TimeSpan.FromDays(1));
                var replications = DB.FeedReplications_GetReplications()
                    .Where(r => (bool)r.Draft_Indicator == false);
                var clients = DB.ReplicationClients_GetClients();
                // filtered manually below

                foreach (var rep in replications.Where(r => r.Configuration.Direction == ReplicationDirection.Clients))
                {
                    var detail = new ReplicationDetail();
                    detail.mode = rep.Configuration.GetMode().ToString();
                    for (var i = 0; i < rep.Configuration.FeedIds.Length; i++)
                    {
                        var feeddetail = new ReplicationFeedDetail();
                        var thisFeed = new FeedId(rep.Configuration.FeedIds[i]);
                        feeddetail.feed = thisFeed.Name;

                        // Narrows the full client list to those connected for this one feed.
                        var repclients = clients.Where(c => c.Feed_Id == thisFeed.Id).ToList();
                        if (repclients.Count > 0)
                        {
                            // Non-edge clients go under clients, named by Client_Name or, if that
                            // is null, by IP address. Edge nodes below keep name and IP in
                            // separate fields.
                            var centralServer = repclients.Where(c => (bool)c.EdgeNode_Indicator == false).ToList();
                            if (centralServer.Count > 0)
                            {
                                feeddetail.clients = new List<ReplicationClient>();
                                foreach (var cl in centralServer)
                                {
                                    string clientStatus;
                                    if (!(cl.LastConnection_Date < warningLimit))
                                    {
                                        // Still running (not completed) is "Executing"; otherwise
                                        // a set error indicator gives "Error", and anything else
                                        // gives "Success".
                                        clientStatus = (cl.Completed_Indicator == Privobex.Data.YNIndicator.No) ? "Executing" : (cl.Error_Indicator == Privobex.Data.YNIndicator.Yes ? "Error" : "Success");
                                    }
                                    else
                                    {
                                        clientStatus = "Warning";
                                    }
                                    feeddetail.clients.Add(new ReplicationClient { client = cl.Client_Name ?? cl.IPAddress_Text, status = clientStatus, lastReplicationDate = WUtil.FormatUtcDateTime(cl.LastConnection_Date, DateTimeFormat.Full) });
                                }
                            }

                            var edgeNodes = repclients.Where(c => (bool)c.EdgeNode_Indicator == true).ToList();
                            if (edgeNodes.Count > 0)
                            {
                                feeddetail.edgeNodes = new List<ReplicationClient>();
                                foreach (var cl in edgeNodes)
                                {
                                    string clientStatus;
                                    if (!(cl.LastConnection_Date < warningLimit))
                                    {
                                        clientStatus = (cl.Completed_Indicator == Privobex.Data.YNIndicator.No) ? "Executing" : (cl.Error_Indicator == Privobex.Data.YNIndicator.Yes ? "Error" : "Success");
                                    }
                                    else
                                    {
                                        clientStatus = "Warning";
                                    }
                                    feeddetail.edgeNodes.Add(new ReplicationClient { client = cl.Client_Name, ipAddress = cl.IPAddress_Text, status = clientStatus, lastReplicationDate = WUtil.FormatUtcDateTime(cl.LastConnection_Date, DateTimeFormat.Full) });
                                }
                            }
                        }
                        // A feed with no connected clients is still added, with clients and
                        // edgeNodes left null so they are omitted from the JSON.
                        detail.feeds.Add(feeddetail);
                    }
                    this.incoming.Add(detail);
                }

                foreach (var rep in replications.Where(r => r.Configuration.Direction == ReplicationDirection.Servers))
                {
                    var detail = new ReplicationDetail();
                    detail.mode = rep.Configuration.GetMode().ToString();
                    for (var i = 0; i < rep.Configuration.FeedIds.Length; i++)
                    {
                        var feeddetail = new ReplicationFeedDetail();
                        var thisFeed = new FeedId(rep.Configuration.FeedIds[i]);
                        // A missing RemoteFeedNames array makes the lifted comparison false, so
                        // the local name is used. The same fallback applies to positions beyond a
                        // shorter array. With three feed IDs and two remote names, the third feed
                        // reports its local name.
                        var remoteName = i < rep.Configuration.RemoteFeedNames?.Length ? rep.Configuration.RemoteFeedNames[i] : thisFeed.Name;
                        feeddetail.feed = thisFeed.Name;
                        feeddetail.destinationFeed = remoteName;
                        feeddetail.destinationUrl = rep.Configuration.RemoteUrl;

                        // Takes the first execution returned for this replication ID and feed ID.
                        var lastExecution = DB.Executions_GetExecutions(1, null, null, null, null, rep.FeedReplication_Id, thisFeed.Id).FirstOrDefault();
                        if (lastExecution == null)
                        {
                            // Without any execution, a replication that has never run reads "Not
                            // yet replicated". One that has a last-run date is shown as
                            // "Executing" with that date.
                            if (rep.LastRun_Date == null)
                                feeddetail.status = "Not yet replicated";
                            else
                            {
                                feeddetail.lastReplicationDate = WUtil.FormatUtcDateTime(rep.LastRun_Date, DateTimeFormat.Full);
                                feeddetail.status = "Executing";
                            }
                        }
                        else
                        {
                            feeddetail.lastReplicationDate = WUtil.FormatUtcDateTime(lastExecution.Start_Date, DateTimeFormat.Full);
                            // The run state is checked first, so a "P" or "X" run is "Executing"
                            // whatever its status code. Otherwise "S" gives Success, "W" gives
                            // Warning, and anything else gives Error.
                            feeddetail.status = lastExecution switch
                            {
                                { ExecutionRunState_Code: "P" or "X" } => "Executing",
                                { ExecutionStatus_Code: "S" } => "Success",
                                { ExecutionStatus_Code: "W" } => "Warning",
                                _ => "Error"
                            };
                        }

                        detail.feeds.Add(feeddetail);
                    }
                    this.outgoing.Add(detail);
                }
            }
        }

        /// <summary>
        /// One entry per replication, holding its mode and one feed detail per configured feed ID.
        /// </summary>
        private sealed class ReplicationDetail
        {
            public ReplicationDetail()
            {
                // Initialised here because GetDetail adds to feeds without creating the list.
                this.feeds = new List<ReplicationFeedDetail>();
            }
            public string mode { get; set; }
            public List<ReplicationFeedDetail> feeds { get; set; }
        }

        /// <summary>
        /// Null fields are left out of the JSON. Incoming entries therefore carry clients and edge
        /// nodes but no destination fields, while outgoing entries carry destination, date and
        /// status but no client lists.
        /// </summary>
        private sealed class ReplicationFeedDetail
        {
            public string feed { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string destinationFeed { get; set; }
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string destinationUrl { get; set; }
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string lastReplicationDate { get; set; }
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string status { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public List<ReplicationClient> clients { get; set; }
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public List<ReplicationClient> edgeNodes { get; set; }
        }

        /// <summary>
        /// No null handling is set here, so ipAddress is written as null for central-server
        /// clients, which never fill it.
        /// </summary>
        private sealed class ReplicationClient
        {
            public string client { get; set; }
            public string ipAddress { get; set; }
            public string status { get; set; }
            public string lastReplicationDate { get; set; }
        }
    }
}
