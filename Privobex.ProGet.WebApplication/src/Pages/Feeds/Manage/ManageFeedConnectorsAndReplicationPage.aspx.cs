/*
 * Renders the management page for one feed's connectors and replication. It shows a connector
 * caching summary, a table of the feed's connectors and a replication panel, and appends a
 * replication status table when replication is active. AddContentControlsAsync builds all of it
 * from the Feed supplied by the base page. For each connector it fetches the connector record and
 * turns it into a status block through AddConnectorStatus. The status table is filled by
 * AddClientReplication and then AddServerReplication, so the outgoing row always comes before any
 * incoming row. RemoveConnector is the Ajax action behind each row's delete button, and the static
 * helpers map log and execution codes to coloured InfoBlocks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Replication;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.FeedProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Replication;
using Privobex.ProGet.WebApplication.Pages.Connectors;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Replication;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Json;
using Privobex.Web.Helpers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Rendering;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage
{
    /// <summary>
    /// Only users granted ManageFeeds can reach the page, and its canonical route is the connectors
    /// path shown.
    /// </summary>
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    [CanonicalUrl("/feed/manage/connectors")]
    internal class ManageFeedConnectorsAndReplicationPage : ManageFeedPageBase
    {
        /// <summary>
        /// Builds this page's URL with the feed id carried as the FeedId argument, so callers never
        /// assemble the query string by hand.
        /// </summary>
        public static string BuildUrl(FeedId feedId) => HttpArgumentProvider.BuildUrl<ManageFeedConnectorsAndReplicationPage>(Arg("FeedId", feedId));

        /// <summary>
        /// Builds the controls in on-page order: caching, connector table, replication panel, then
        /// the optional status table. Several modal links refresh either a single table or the
        /// whole content container when they close.
        /// </summary>
        protected async override Task AddContentControlsAsync(ContentContainer content)
        {
            this.Title = "Configure Connectors & Replication for " + this.Feed.FeedName;

            // These licensing flags are read once and reused: free governs how connector filtering
            // is shown, and ent and edge choose the replication box colour and notes.
            var free = LicensingInformation.IsFreeEditionOrInvalid;
            var ent = LicensingInformation.HasEnterpriseFeatures;
            var edge = LicensingInformation.IsEdgeNode;

            // Checks whether FeedReplications_GetReplications returns any row at all, with no feed
            // argument passed. When it does, this feed's own active configuration is labelled as
            // ignored both in the info box and in the status table title.
            var has61replications = DB.FeedReplications_GetReplications().Any();

            // Cache size text has three outcomes: a positive size is formatted as "N cached";
            // otherwise it reads "No connectors configured" when the feed has zero connectors, and
            // "Cache currently empty" when it has some.
            var tblCaching = new StyledTable(

                new StyledTableRow(
                    "Status",
                    this.Feed.CacheConnectors
                        ? new InfoBlock("Enabled") { BlockType = InfoBlockType.Success, Solid = false }
                        : new InfoBlock("Disabled") { BlockType = InfoBlockType.Information, Solid = false }
                ),
                new StyledTableRow(
                    "Cache Size",
                    this.Feed.CacheSize > 0
                        ? WUtil.FormatSize(this.Feed.CacheSize) + " cached "
                        : (this.Feed.Connectors.Count == 0 ? "No connectors configured" : "Cache currently empty")
                )
            );

            // Both heading links refresh only tblCaching on close, so clearing or reconfiguring
            // the cache redraws the status and size rows without rebuilding the page.
            var ctlConnectorCaching = new TitledContainer(
                new TitledContainerHeading(
                    "Connector " + this.Feed.PackageTypeName + " Caching",
                    new SimplePageControl(
                        new ModalHyperLink(ClearFeedCachePage.BuildUrl(this.Feed.FeedId), "clear cache") { UpdateOnClose = tblCaching },
                        " | "
                    )
                    {
                        // The "clear cache" link and its trailing separator are hidden together
                        // when the cache size is zero, leaving only "configure".
                        Visible = this.Feed.CacheSize != 0
                    },
                    new ModalHyperLink(ConfigureCachingPage.BuildUrl(this.Feed.FeedId), "configure") { UpdateOnClose = tblCaching }
                ),
                tblCaching
            );

            // The four header columns must match the cells added per connector below. The
            // placeholder row spans all four and shows only when the feed has no connectors.
            var tblConnectors = new StyledTable(
                new StyledTableHeaderRow("Name", "Filter Status", "Status", ""),
                new StyledTableRow(new StyledTableCell("no connectors are configured for this feed") { ColumnSpan = 4 }) { Visible = this.Feed.Connectors.Count <= 0 }
            )
            {
                Class = "connectors"
            };

            // Each connector's record is awaited one after another, so the page makes one database
            // call per connector.
            foreach (var connector in this.Feed.Connectors)
            {
                // Filter cell: on the free edition every connector is shown as a solid warning
                // "Unfiltered", whatever HasFilters says. Otherwise a connector with filters is
                // shown as "Filtered Enabled" and one without as an outlined information
                // "Unfiltered". The import icon appears only when the feed supports downloads and
                // the connector is not a public repository. The delete button posts the feed and
                // connector ids to RemoveConnector and then refreshes the whole content container.
                tblConnectors.Rows.Add(
                    new StyledTableRow(
                        new A(ViewConnectorPage.BuildUrl(connector.ConnectorId, this.FeedId), connector.ConnectorName),
                        free || !connector.HasFilters
                            ? new InfoBlock("Unfiltered") { BlockType = free ? InfoBlockType.Warning : InfoBlockType.Information, Solid = free }
                            : new InfoBlock("Filtered Enabled") { BlockType = InfoBlockType.Success, Solid = false },
                        AddConnectorStatus(await DB.Connectors_GetConnectorAsync(connector.ConnectorId, null), connector),
                        new StyledTableCell(
                            new A
                            {
                                Href = ImportFeedPage.BuildUrl(this.FeedId, connector.ConnectorId),
                                Classes = { "icon", "import" },
                                Visible = this.Feed.SupportsFeedDownload && !connector.IsPublicRepository
                            }.ToModalLink(),
                            new SmallDeleteActionButton(
                                ActionHandlerDirective.Create<int, int>(RemoveConnector, this.FeedId.Id, connector.ConnectorId),
                                "Are you sure you want to remove this connector from this feed?\n\nNote this will not delete the connector, only disassociate it with the feed."
                            )
                            {
                                UpdateOnClose = content
                            }
                        )
                        {
                            // Right-aligns the action cell so the import and delete icons sit at
                            // the table's edge.
                            Style = "text-align:right;"
                        }
                    )
                );
            }

            // A null ReplicationConfiguration yields false here, which later allows the non-null
            // assertions on the configuration.
            var sReplicationEnabled = this.Feed.ReplicationConfiguration?.Active == true;

            // Box type by case: active with enterprise features or on an edge node gives Success;
            // active without both gives Warning, and the licence note shows; inactive gives
            // Information. For example, active on a non-enterprise, non-edge install produces a
            // warning box saying replication will not actually run.
            var infoReplication = new InfoBox(
                type: sReplicationEnabled ? ent || edge ? InfoBoxType.Success : InfoBoxType.Warning : InfoBoxType.Information,
                new P("Feed Replication is currently ", new B(sReplicationEnabled ? "Active" : "Disabled"), ". ",
                    new LiteralHtml("However, actual replication will not be performed without a ProGet Enterprise license key.") { Visible = sReplicationEnabled && !ent && !edge },
                    new LiteralHtml("As a ProGet Edge Node, this feed will replication with a configured Hub Node.") { Visible = edge }
            ),
                new P("This feature allows you to replicate feeds across multiple instances of ProGet, either fully or partially. See the ",
                PrivobexDocsLink.FeedReplication("Feed Replication", null), " documentation to learn more.")
            );

            // When the feed's replication is active and any replication record exists, the whole
            // info box is replaced by a warning pointing to the overview page where those records
            // can be deleted.
            if (sReplicationEnabled && has61replications)
            {
                infoReplication = InfoBox.Warning("This feed's replication configuration is ", new B("ignored"), " because there is one or more ", new A(ReplicationOverviewPage.BuildUrl(), "6.1 preview replications"), " configured. To revert and use this configuration, navigate to \"Replications\" and delete all preview configurations.");
            }

            // Two columns: connectors on the left and replication on the right. Each column swaps
            // to a plain "does not support" box when the feed type lacks that capability. The
            // filter hint appears only when there is at least one connector and none of them has
            // filters or metadata caching.
            content.Controls.Add(

                new TwoColumnContainer(
                    new Div(
                        new Div(
                            ctlConnectorCaching,
                            new TitledContainer(
                                heading: new TitledContainerHeading(
                                    "Connectors Used By This Feed",
                                    new ModalHyperLink(AddFeedConnectorPage.BuildUrl(this.FeedId.Id), "add") { UpdateOnClose = tblConnectors }
                                ),
                                new InfoBox(InfoBoxType.Information, "Click on the connector name to add " + this.Feed.PackageTypeName.ToLower() + " filters and to configure metadata caching.")
                                {
                                    Visible = this.Feed.Connectors.Count > 0 && this.Feed.Connectors.All(c => !c.HasFilters && !c.MetadataCacheEnabled)
                                },
                                tblConnectors
                            )
                        )
                        {
                            // Hides the caching and connector sections together for feed types
                            // without connector support.
                            Visible = this.Feed.SupportsConnectors
                        },
                        new InfoBox(InfoBoxType.Information, new P("This feed type does not support connectors.")) { Visible = !this.Feed.SupportsConnectors }
                    ),
                    new Div(
                        new TitledContainer(
                            heading: new TitledContainerHeading(
                                "Feed Replication",
                                new A(ReplicationOverviewPageOfTheOld.BuildUrl(), "global status"),
                                " | ",
                                new ModalHyperLink(ConfigureFeedReplicationPage.BuildUrl(this.FeedId.Id), "configure") { UpdateOnClose = content }
                            ),
                            infoReplication
                        ){
                             // Hides the replication panel for feed types that cannot replicate;
                             // the sibling info box shows instead.
                             Visible = this.Feed.SupportsReplication
                        },
                        new InfoBox(InfoBoxType.Information, new P("This feed type does not support replication.")) { Visible = !this.Feed.SupportsReplication }
                    )
                 )
            );

            // The status table is added only for active replication, after the two-column layout,
            // so it renders below both columns.
            if (sReplicationEnabled)
            {
                var title = "Feed Replication Status";
                if (has61replications)
                {
                    // The suffix mirrors the replacement warning above, keeping the title
                    // consistent with the info box.
                    title += " (ignored due to preview configuration)";
                }

                // Six columns; every row from the helpers below, including disabled rows, supplies
                // exactly six cells.
                var ctlProperties = new StyledTable(new StyledTableHeaderRow("Replication", "Mode", "Source URL", "Last Connection", "Replication Status", "Logs"))
                {
                    Class = "properties"
                };

                // Called in this order so outgoing sits above incoming. The ! is sound because
                // sReplicationEnabled is true only when the configuration is non-null.
                await this.AddClientReplication(this.Feed.ReplicationConfiguration!, ctlProperties);
                await this.AddServerReplication(this.Feed.ReplicationConfiguration!, ctlProperties, content);

                content.Controls.Add(new TitledContainer(title, ctlProperties));
            }
        }

        /// <summary>
        /// Adds the incoming replication row, or a disabled row when the server side is inactive.
        /// On edge nodes it adds nothing, so the table then holds only the outgoing row.
        /// </summary>
        private async Task AddServerReplication(FeedReplicationConfiguration replicationConfiguration, StyledTable ctlProperties, ContentContainer content)
        {
            if (LicensingInformation.IsEdgeNode)
                return;

            if (replicationConfiguration.ActiveServer)
            {
                // Takes at most one message in the "Feed Replication" category for this feed;
                // FirstOrDefault gives null when none exist.
                var latestLog = (await DB.LogMessages_GetMessagesAsync(1, true, "Feed Replication", null, Feed.FeedId, null)).FirstOrDefault();

                // Uses the configured base URL, falling back to the current request's scheme, host
                // and port. The trailing slash is trimmed before the path is appended, and the
                // feed name is escaped, so "My Feed" becomes "My%20Feed".
                var url = AH.CoalesceString(ProGetConfig.Web.BaseUrl, Context.Request.Url.GetLeftPart(UriPartial.Authority)) ?? string.Empty;
                url = url.TrimEnd('/') + "/api/feed-replication/" + Uri.EscapeDataString(Feed.FeedName);

                // With no log entry the date cell falls back to "-", the status reads "No recorded
                // logs", and the "view latest" link and its separator are hidden while "history"
                // stays.
                ctlProperties.Rows.Add(
                    new StyledTableRow(
                        "Incoming Replication:",
                        new I(Feed.ReplicationConfiguration.ServerMode),
                        new ClipboardBox(url ?? "-"),
                        AH.CoalesceString(WUtil.FormatUtcDateTime(latestLog?.Logged_Date, DateTimeFormat.Full), "-"),
                        GetIncomingStatusBlock(latestLog),
                        new ActionButtonContainer(
                            new Span(new ModalHyperLink(ViewErrorLogEntryPage.BuildUrl(latestLog?.LogMessage_Id ?? 0), "view latest") { UpdateOnClose = content }, " | ") { Visible = latestLog != null },
                            new A(ErrorLogPage.BuildUrl(null, "Feed Replication", Feed.FeedId, 0), "history")
                        )
                    )
                );
            }
            else
            {
                ctlProperties.Rows.Add(AddDisabledRow("Incoming Replication:"));
            }
        }
        /// <summary>
        /// Adds the outgoing replication row from the most recent matching execution, or a disabled
        /// row when the client side is inactive.
        /// </summary>
        private async Task AddClientReplication(FeedReplicationConfiguration replicationConfiguration, StyledTable ctlProperties)
        {
            if (replicationConfiguration.ActiveClient)
            {
                // Requests one execution for this feed filtered by the "S" code, the same code the
                // history link passes to the executions list.
                var latestExec = (await DB.Executions_GetExecutionsAsync(1, null, null, null, "S", null, Feed.FeedId)).FirstOrDefault();

                // The last connection cell comes from the feed's LastSyncDate, not from the
                // execution, so the two can differ.
                ctlProperties.Rows.Add(
                    new StyledTableRow(
                        "Outgoing Replication:",
                        new I(Feed.ReplicationConfiguration.ClientMode),
                        new ClipboardBox(Feed.ReplicationConfiguration.SourceUrl ?? "-"),
                        AH.CoalesceString(WUtil.FormatUtcDateTime(Feed.LastSyncDate, DateTimeFormat.Full), "-"),
                        GetOutgoingStatusBlock(latestExec),
                        new ActionButtonContainer(
                            new Span(new A(ExecutionDetailsPage.BuildUrl(latestExec?.Execution_Id ?? 0, null), "view last run"), " | ") { Visible = latestExec != null },
                            new A(ExecutionsListPage.BuildUrl(null, null, null, "S", Feed.FeedId), "history")
                        )
                    )
                );
            }
            else
            {
                ctlProperties.Rows.Add(AddDisabledRow("Outgoing Replication:"));
            }
        }

        /// <summary>
        /// Pads the row to the table's six columns with an italic "Disabled" mode and dashes.
        /// </summary>
        private static StyledTableRow AddDisabledRow(string property)
        {
            return new StyledTableRow(property, new I("Disabled"), "-", "-", "-", "-");
        }

        /// <summary>
        /// Invoked through the delete button's action directive with the feed and connector ids. It
        /// calls Feeds_DeleteFeedConnector for that pair only.
        /// </summary>
        [AjaxMethod]
        private static void RemoveConnector(int feedId, int connectorId)
        {
            DB.Feeds_DeleteFeedConnector(feedId, connectorId);
        }

        /// <summary>
        /// Checks are ordered, and the first match wins. SkipHealthCheck beats any stored status,
        /// so a connector coded "E" but set to skip shows "Not run (skipped)". After that, "H" maps
        /// to Healthy and "E" to Error. A missing test date then gives "Not yet run", and anything
        /// else is "Unknown".
        /// </summary>
        internal static SimplePageControl AddConnectorStatus(Connectors c, Connector connector)
        {
            var ctl = new SimplePageControl();

            InfoBlock block;
            if (connector.SkipHealthCheck)
            {
                block = InfoBlock.Info("Not run (skipped)");
            }
            else if (c.Status_Code == "H")
            {
                block = InfoBlock.Success("Healthy");
            }
            else if (c.Status_Code == "E")
            {
                block = InfoBlock.Error("Error");
            }
            else if (!c.LastTest_Date.HasValue)
            {
                block = InfoBlock.Info("Not yet run");
            }
            else
            {
                block = InfoBlock.Unknown("Unknown");
            }

            // Every status block is outlined rather than solid, whichever branch chose it.
            block.Solid = false;

            ctl.Controls.Add(block);


            return ctl;
        }

        /// <summary>
        /// A null log gives "No recorded logs". Level 30 gives a solid Error block, and any other
        /// level is treated as OK.
        /// </summary>
        internal static InfoBlock GetIncomingStatusBlock(LogMessages_Extended? log)
        {
            if (log == null)
                return new InfoBlock("No recorded logs") { BlockType = InfoBlockType.Information, Solid = false };

            if (log.Message_Level == 30)
                return new InfoBlock("Error") { BlockType = InfoBlockType.Error, Solid = true };

            return new InfoBlock("OK") { BlockType = InfoBlockType.Success, Solid = false };
        }

        /// <summary>
        /// Run state is checked before outcome status, so an execution with run state "X" and
        /// status "E" still shows "In progress". Only after "P" and "X" are ruled out do "W" and
        /// "E" give solid Warning and Error blocks, and everything else is OK.
        /// </summary>
        internal static InfoBlock GetOutgoingStatusBlock(Executions_Extended? latestExec)
        {
            if (latestExec == null)
                return new InfoBlock("Not run") { BlockType = InfoBlockType.Information, Solid = false };

            if (latestExec.ExecutionRunState_Code == "P")
                return new InfoBlock("Pending") { BlockType = InfoBlockType.Debug, Solid = false };

            if (latestExec.ExecutionRunState_Code == "X")
                return new InfoBlock("In progress") { BlockType = InfoBlockType.Primary, Solid = false };

            if (latestExec.ExecutionStatus_Code == "W")
                return new InfoBlock("Warning") { BlockType = InfoBlockType.Warning, Solid = true };

            if (latestExec.ExecutionStatus_Code == "E")
                return new InfoBlock("Error") { BlockType = InfoBlockType.Error, Solid = true };

            return new InfoBlock("OK") { BlockType = InfoBlockType.Success, Solid = false };
        }
    }
}
