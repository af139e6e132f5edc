/*
 * Renders an administration page summarizing feed replication in three tables: feeds acting as
 * replication servers, feeds acting as replication clients, and remote clients that have connected
 * in. CreateChildControlsAsync loads all feeds and recorded client connections, deserializes each
 * feed's replication settings, and fills the tables row by row. The status helpers turn the latest
 * log message or execution into a colored badge, and the URL helpers build copyable read-only
 * inputs. Two AJAX handlers, gated on ConfigureProGet, delete a recorded client or start the
 * replication executer. Page access is checked separately by ValidatePrivileges, and each feed row
 * is also checked against ManageFeeds for that feed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds;
using Privobex.ProGet.WebApplication.Pages.Connectors;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Pages.Replication;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Replication
{
    [PageTitle("Feed Replication Overview")]
    [CanonicalUrl("/administration/feeds/replication")]
    internal sealed class ReplicationOverviewPageOfTheOld : ProGetSimplePageBase, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ReplicationOverviewPageOfTheOld>();

        protected override async Task CreateChildControlsAsync()
        {
            // Evaluated once and reused to show or hide the log links, the "run now" action and
            // the permission notices further down.
            bool canConfigureProGet = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ConfigureProGet);

            // The server and client tables both have six columns, which is why their placeholder
            // rows further down span six cells.
            var tblServers = new StyledTable(new StyledTableHeaderRow("Feed", "Mode", "Client Source URL", "Last Connection", "Replication Status", "Logs"));
            var tblClients = new StyledTable(new StyledTableHeaderRow("Feed", "Mode", "Source URL", "Last Run", "Replication Status", "Logs"));

            // These flags are needed because both tables already contain a header row, so their
            // row count cannot tell whether any feed was added.
            bool anyServers = false;
            bool anyClients = false;

            var feeds = await DB.Feeds_GetFeedsAsync(false);

            // Errored clients sort first, then the most recent connections, so problems appear at
            // the top of the connections table.
            var clients = (from c in await DB.ReplicationClients_GetClientsAsync()
                           orderby c.Error_Indicator descending, c.LastConnection_Date descending
                           select c).ToList();

            var tblIncomingClients = new StyledTable(new StyledTableHeaderRow("Feed", "Client", "Status", "Last Event", string.Empty));
            foreach (var c in clients)
            {
                // Assumes every client's Feed_Id matches a loaded feed; First throws if none does.
                var feed = feeds.First(f => f.Feed_Id == c.Feed_Id);

                // When a client name is present, the displayed address becomes "name@ip";
                // otherwise it is the bare IP text.
                var address = c.IPAddress_Text;
                if (!string.IsNullOrWhiteSpace(c.Client_Name))
                    address = c.Client_Name + "@" + address;

                var clientInfo = new Div(address);
                if (!string.IsNullOrWhiteSpace(c.UserAgent_Text))
                    clientInfo.Controls.Add(new Br(), new LiteralHtml(c.UserAgent_Text, true));

                InfoBlock status;
                // An error flag wins over staleness. Otherwise a connection 12 minutes old shows
                // "Stale" and one 9 minutes old shows "Healthy"; exactly 10 minutes counts as
                // stale. A null last connection falls back to DateTime's default (year 1), so it
                // always reads as stale.
                if (c.Error_Indicator)
                    status = InfoBlock.Error(c.Status_Text ?? "Error");
                else if ((DateTime.UtcNow - (c.LastConnection_Date ?? default(DateTime))) >= TimeSpan.FromMinutes(10))
                    status = InfoBlock.Warning(c.Status_Text ?? "Stale");
                else
                    status = InfoBlock.Success(c.Status_Text ?? "Healthy");

                status.Solid = false;
                status.Controls.Add(new Br(), "Last checked at " + WUtil.FormatUtcDateTime(c.LastConnection_Date, DateTimeFormat.Relative));

                // Shows "none" unless event text exists; the event date is only formatted when
                // there is text to attach it to.
                string lastEvent = "none";
                if (!string.IsNullOrWhiteSpace(c.LastEvent_Text))
                    lastEvent = c.LastEvent_Text + " at " + WUtil.FormatUtcDateTime(c.LastEvent_Date, DateTimeFormat.Relative);

                tblIncomingClients.Rows.Add(new StyledTableRow(
                    new FeedLink(feed, ManageFeedConnectorsAndReplicationPage.BuildUrl(feed.Feed_Id)),
                    clientInfo,
                    status,
                    lastEvent,
                    new ActionButtonContainer(
                        new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int>(DeleteReplicationClientInfoAsync, c.ReplicationClient_Id))
                    )
                ));
            }
            // A count of 1 means only the header row was added, so there were no client
            // connections; the placeholder spans all five columns.
            if (tblIncomingClients.Rows.Count == 1)
            {
                tblIncomingClients.Rows.Add(new StyledTableRow(new StyledTableCell("No connections have been received yet.") { ColumnSpan = 5 }));
            }

            foreach (var feed in feeds)
            {
                // Feeds without stored replication XML are skipped before any deserialization is
                // attempted.
                if (string.IsNullOrWhiteSpace(feed.ReplicationConfiguration_Xml))
                    continue;

                var config = (FeedReplicationConfiguration)Serialization.Persistence.DeserializeFromPersistedObjectXml(feed.ReplicationConfiguration_Xml);

                // Inactive configurations and feeds the user cannot manage are left out of both
                // tables.
                if (!config.Active || !WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds, feed.Feed_Id))
                    continue;

                // ActiveServer and ActiveClient are checked independently, so a single feed can
                // appear in both the server and the client table.
                if (config.ActiveServer)
                {
                    anyServers = true;

                    // Only the single newest "Feed Replication" log message for this feed is
                    // fetched, and it drives the last-connection date, status badge and "view
                    // latest" link.
                    var logs = await DB.LogMessages_GetMessagesAsync(1, true, "Feed Replication", null, feed.Feed_Id, null);
                    var latestLog = logs.FirstOrDefault();

                    tblServers.Rows.Add(new StyledTableRow(
                        new FeedLink(feed, ManageFeedConnectorsAndReplicationPage.BuildUrl(feed.Feed_Id)),
                        config.ServerMode,
                        GetFeedSyncUrl(feed) ?? "-",
                        AH.CoalesceString(WUtil.FormatUtcDateTime(latestLog?.Logged_Date, DateTimeFormat.Full), "-"),
                        GetServerStatus(latestLog),
                        new ActionButtonContainer(
                            new Span(new ModalHyperLink(ViewErrorLogEntryPage.BuildUrl(latestLog?.LogMessage_Id ?? 0), "view latest"), " | ") { Visible = latestLog != null },
                            new A(ErrorLogPage.BuildUrl(null, "Feed Replication", feed.Feed_Id, 0), "history")
                        )
                    ));
                }
                // Client rows take their date from the feed's LastSync_Date and their status from
                // the feed's most recent matching execution, not from log messages.
                if (config.ActiveClient)
                {
                    anyClients = true;

                    var executions = await DB.Executions_GetExecutionsAsync(1, null, null, null, "S", null, feed.Feed_Id);
                    var lastExec = executions.FirstOrDefault();

                    tblClients.Rows.Add(new StyledTableRow(
                        new FeedLink(feed, ManageFeedPropertiesPage.BuildUrl(feed.Feed_Id)),
                        config.ClientMode,
                        WrapWithCodeElement(config.SourceUrl ?? "-"),
                        AH.CoalesceString(WUtil.FormatUtcDateTime(feed.LastSync_Date, DateTimeFormat.Full), "-"),
                        GetClientStatus(lastExec),
                        new ActionButtonContainer(
                            new Span(new A(ExecutionDetailsPage.BuildUrl(lastExec?.Execution_Id ?? 0), "view last run"), " | ") { Visible = lastExec != null },
                            new A(ExecutionsListPage.BuildUrl(null, null, null, "S", feed.Feed_Id), "history")
                        )
                    ));
                }
            }

            // The placeholder spans all six server columns.
            if (!anyServers)
            {
                tblServers.Rows.Add(new StyledTableRow(new StyledTableCell("There are no feeds configured for incoming replication.") { ColumnSpan = 6 }));
            }

            if (!anyClients)
            {
                tblClients.Rows.Add(new StyledTableRow(new StyledTableCell("There are no feeds configured for outgoing replication.") { ColumnSpan = 6 }));
            }

            // The replication tab is visible only to ConfigureProGet users. The deprecation notice
            // appears only when at least one replication exists in the FeedReplications store.
            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                new ContentContainer(
                    new HollowTabs(
                        new Tab("Feeds", ListFeedsPage.BuildUrl()),
                        new Tab("Connectors", ListConnectorsPage.BuildUrl()),
                        new Tab("Replication", BuildUrl(), true) { Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ConfigureProGet) }
                    ),
                    new InfoBox(
                        new P("This page has been deprecated. See ", new A(ReplicationOverviewPage.BuildUrl(), "Replication"), " instead.")
                    ) { BoxType = InfoBoxType.Warning, Visible = (await DB.FeedReplications_GetReplicationsAsync()).Any() },
                    new InfoBox("Viewing feed replication logs requires granted permissions for the Administer role.") { BoxType = InfoBoxType.Warning, Visible = !canConfigureProGet },

                    new InfoBox(new LiteralHtml("Feed replication allows a ProGet feed to have its packages replicated across one more multiple installations. Refer to the <a href=\"https://docs.example/proget/advanced/feed-replication?utm_source=proget&utm_medium=product&utm_campaign=proget5\" target=\"_blank\">Feed Replication documentation</a> for more information and examples of configuring feed replication.")) { BoxType = InfoBoxType.Information, Visible = !anyServers && !anyClients },
                    new InfoBox("Feed replication requires a ProGet Enterprise license.") { BoxType = InfoBoxType.Information, Visible = !ProGet.Licensing.LicensingInformation.HasEnterpriseFeatures },

                    new TitledContainer(
                        new TitledContainerHeading(
                            "Outgoing Replication Feeds",
                            new ActionButtonContainer(
                                new A(ExecutionsListPage.BuildUrl(null, null, null, "S", null), "view all outgoing logs"),
                                " | ",
                                new ActionHyperLink(ActionHandlerDirective.Create(RunFeedReplicatorExecuter), "run now")
                            ) { Visible = canConfigureProGet }
                        ),
                        tblClients
                    ),
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Incoming Replication Feeds",
                            new ActionButtonContainer(
                                new A(ErrorLogPage.BuildUrl(null, "Feed Replication", null, 0), "view all incoming logs")
                            ) { Visible = canConfigureProGet }
                        ),
                        new InfoBox(
                            new P("Note that by default, only replication server errors are logged. To temporarily enable logs for successful connections, set ",
                            new LiteralHtml("<code>Diagnostics.MinimumLogLevel</code> to <code>0</code> in "), new A(AdvancedSettingsPage.BuildUrl(), "Advanced Settings"), ".")
                        ) { BoxType = InfoBoxType.Information, Visible = canConfigureProGet && ProGetConfig.Diagnostics.MinimumLogLevel > 0 },
                        tblServers
                    ),
                    new TitledContainer(
                        new TitledContainerHeading("Incoming Replication Connections"),
                        tblIncomingClients
                    )
                )
            );
        }
        /// <summary>
        /// Removes one recorded incoming client by id. The attribute restricts the call to
        /// ConfigureProGet, matching who can see the action.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ConfigureProGet)]
        private static Task DeleteReplicationClientInfoAsync(int id)
        {
            return DB.ReplicationClients_DeleteClientAsync(id);
        }
        /// <summary>
        /// Starts the executer named "Feed Replication" through the service messenger rather than
        /// running replication inside the web request.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ConfigureProGet)]
        private static void RunFeedReplicatorExecuter()
        {
            ProGetServiceMessenger.RunExecuter("Feed Replication");
        }

        /// <summary>
        /// The base is the configured Web.BaseUrl, or failing that the scheme and authority of the
        /// current request, or an empty string. With an empty base and a feed named "My Feed", the
        /// result is "/api/feed-replication/My%20Feed", because the feed name is escaped and any
        /// trailing slash on the base is removed before the path is appended.
        /// </summary>
        private static object GetFeedSyncUrl(Data.Tables.Feeds feed)
        {
            var baseUrl = AH.CoalesceString(ProGetConfig.Web.BaseUrl, AhHttpContext.Current?.Request?.Url?.GetLeftPart(UriPartial.Authority)) ?? string.Empty;
            baseUrl = baseUrl.TrimEnd('/') + "/api/feed-replication/" + Uri.EscapeDataString(feed.Feed_Name);

            return WrapWithCodeElement(baseUrl);
        }
        /// <summary>
        /// Builds a read-only text input rather than plain text, so clicking it selects the whole
        /// URL for copying. Both the server sync URL and the client source URL use it.
        /// </summary>
        private static object WrapWithCodeElement(string url)
        {
            var element = new Element("input");
            element.Attributes.Add("type", "text");
            element.Attributes.Add("readonly", "readonly");
            element.Attributes.Add("class", "clipboard-box");
            element.Attributes.Add("value", url);
            element.Attributes.Add("onclick", "this.select()");
            return element;
        }
        /// <summary>
        /// The checks run in order: no execution gives "Not run", then run state "P" or "X" gives
        /// "Pending" or "In progress" before the status code is consulted. After that, status "W"
        /// or "E" gives a solid Warning or Error badge, and anything else reads "OK".
        /// </summary>
        private static InfoBlock GetClientStatus(Data.Tables.Executions_Extended latestExec)
        {
            if (latestExec == null)
            {
                return new InfoBlock("Not run")
                {
                    BlockType = InfoBlockType.Gray,
                    Solid = false
                };
            }

            if (latestExec.ExecutionRunState_Code == "P")
            {
                return new InfoBlock("Pending")
                {
                    BlockType = InfoBlockType.Yellow,
                    Solid = false
                };
            }
            if (latestExec.ExecutionRunState_Code == "X")
            {
                return new InfoBlock("In progress")
                {
                    BlockType = InfoBlockType.Purple,
                    Solid = false
                };
            }
            if (latestExec.ExecutionStatus_Code == "W")
            {
                return new InfoBlock("Warning")
                {
                    BlockType = InfoBlockType.Warning,
                    Solid = true
                };
            }
            if (latestExec.ExecutionStatus_Code == "E")
            {
                return new InfoBlock("Error")
                {
                    BlockType = InfoBlockType.Red,
                    Solid = true
                };
            }
            return new InfoBlock("OK")
            {
                BlockType = InfoBlockType.Green,
                Solid = false
            };
        }
        /// <summary>
        /// A null log gives a gray "No recorded logs" badge. Only a message level of exactly 30 is
        /// shown as a solid red "Error"; every other level shows "OK".
        /// </summary>
        private static InfoBlock GetServerStatus(Data.Tables.LogMessages_Extended log)
        {
            if (log == null)
            {
                return new InfoBlock("No recorded logs")
                {
                    BlockType = InfoBlockType.Gray,
                    Solid = false
                };
            }
            if (log.Message_Level == 30)
            {
                return new InfoBlock("Error")
                {
                    BlockType = InfoBlockType.Red,
                    Solid = true
                };
            }
            return new InfoBlock("OK")
            {
                BlockType = InfoBlockType.Green,
                Solid = false
            };
        }

        /// <summary>
        /// Either ManageFeeds or ConfigureProGet grants access. The exception names ManageFeeds and
        /// the current user's name, which may be null when no user info is present.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds) && !WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ConfigureProGet))
                throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageFeeds, WebUserContext.UserInfo?.Name);
        }
    }
}
