/*
 * Renders a detail page for one connector, selected by the ConnectorId query argument; the
 * optional FeedId only changes the breadcrumb and widens the permission check. CreateChildControls
 * loads the connector row, its XML configuration, its linked feeds and recent log messages. From
 * these it builds three sections: basic properties, metadata caching together with a local index
 * file status, and package filters. Edit, add and delete controls appear only for users who may
 * manage connectors in the FeedId scope or for any linked feed. Three AJAX methods delete the
 * local index file, delete one filter rule, or unlink a feed, and each checks the
 * manage-connectors permission itself before changing anything.
 */
using Privobex.Data;
using Privobex.Security;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.ScheduledTasks.Maven;
using Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    /// <summary>
    /// The page itself requires only the feed-viewing task; the AJAX methods below are marked
    /// ForceManualTaskValidation and perform their own manage-connectors checks.
    /// </summary>
    [CanonicalUrl("/connector/connector")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewFeed)]
    internal sealed class ViewConnectorPage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Shows the state of this server's index file record, which is null when the server has
        /// none. While the record is locked, the status is wrapped in an AjaxContentRenderer that
        /// refreshes every 1000 ms.
        /// </summary>
        private sealed class IndexFileStatus : SimplePageControl
        {
            private readonly ConnectorIndexFiles myFile;

            public IndexFileStatus(ConnectorIndexFiles myFile)
            {
                this.myFile = myFile;
            }

            protected override Task InitializeAsync()
            {
                var status = CreateStatus(this.myFile);
                // A partial render also uses the AJAX wrapper, but its refresh interval is 0
                // instead of 1000 unless the status is still loading.
                if (status.BlockType == InfoBlockType.LoadingPromise || this.Page.IsPartialRender())
                    this.Controls.Add(
                        new AjaxContentRenderer(status)
                        {
                            RefreshInterval = status.BlockType == InfoBlockType.LoadingPromise ? 1000 : 0
                        }
                    );
                else
                    this.Controls.Add(status);


                return base.InitializeAsync();
            }

            /// <summary>
            /// Chooses one of four results. No record gives information, a locked record gives
            /// loading with its last status text, and an unlocked record whose file exists gives
            /// success. An unlocked record whose file is absent from disk gives an error.
            /// </summary>
            private static InfoBlock CreateStatus(ConnectorIndexFiles myFile)
            {
                var statusBlock = new InfoBlock { Solid = false };
                if (myFile == null)
                {
                    statusBlock.Controls.Add("The local index does not yet exist; try browsing to a connector.");
                    statusBlock.BlockType = InfoBlockType.Information;
                }
                else if (myFile.Locked_Indicator)
                {
                    // LastStatus_Text can be null on a locked record, so a fixed word is shown in
                    // its place.
                    var lastStatus = myFile.LastStatus_Text ?? "unspecified";
                    statusBlock.Controls.Add(lastStatus);
                    // The title holds the full timestamp of the record's last update, while the
                    // body shows only the status text.
                    statusBlock.Title = myFile.Updated_Date.FormatUtcDateTime(DateTimeFormat.Full);

                    statusBlock.BlockType = InfoBlockType.LoadingPromise;
                }
                else
                {
                    // The path depends only on the connector id, so it points at the file on the
                    // machine handling this request. The database record can exist even when that
                    // file does not.
                    var localFilePath = CachedIndexFileMan.GetIndexFilePath(myFile.Connector_Id);
                    var ind = new FileInfo(localFilePath);

                    if (ind.Exists)
                    {
                        statusBlock.Controls.Add("The local index was last updated " + myFile.Updated_Date.FormatUtcDateTime(DateTimeFormat.Relative));
                        statusBlock.BlockType = InfoBlockType.Success;
                        // The tooltip gives machine name, full path, size and write time, which
                        // tells you which node's copy is being described.
                        statusBlock.Title =
                            $"Machine: {Environment.MachineName}\n"
                            + $"File path: {ind.FullName}\n"
                            + $"File size: {ind.Length.FormatSize()}\n"
                            + $"Modified: {ind.LastWriteTime.FormatUtcDateTime(DateTimeFormat.Full)}"
                        ;
                    }
                    else
                    {
                        statusBlock.Controls.Add("The local index file is missing; click \"delete\" to recreate it");
                        statusBlock.BlockType = InfoBlockType.Error;
                    }
                }

                return statusBlock;
            }
        }

        /// <summary>
        /// Required. CreateChildControls answers 404 when no connector has this id.
        /// </summary>
        [QueryStringArgument]
        public int ConnectorId { get; set; }
        /// <summary>
        /// Used for the breadcrumb and as an extra scope in the manage-connectors check. An id with
        /// no matching feed falls back to the generic connectors breadcrumb.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }

        /// <summary>
        /// Example: BuildUrl(5) passes a null FeedId, and BuildUrl(5, 3) passes FeedId 3 so the
        /// breadcrumb leads back to that feed.
        /// </summary>
        public static string BuildUrl(int connectorId, int? feedId = null) => HttpArgumentProvider.BuildUrl<ViewConnectorPage>(Arg("ConnectorId", connectorId), Arg("FeedId", feedId));

        protected override void CreateChildControls()
        {
            // A missing connector ends the request with HTTP 404 before any control is built.
            var connector = DB.Connectors_GetConnector(ConnectorId) ?? throw new HttpException(404, $"Connector (ID={ConnectorId}) not found.");

            // Fetches at most 30 log messages for this connector, from any feed.
            // GetRecentErrorsDescription treats element 0 as the latest.
            var logMessages = DB.LogMessages_GetMessages(feedId: null, top: 30, connectorId: this.ConnectorId);

            // The connector implementation decides whether the metadata caching section and the
            // local index section can appear.
            var conn = Connector.GetConnector(connector);

            this.Title = connector.Connector_Name + " Connector";

            var connections = DB.Connectors_GetFeeds(ConnectorId);

            var config = ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml);

            // Null filter arrays count as zero rules.
            int allowFilterCount = config.AllowFilter?.Length ?? 0;
            int denyFilterCount = config.DenyFilter?.Length ?? 0;

            // A lone allow rule of "*" admits everything, so it does not count as filtering.
            // Example: allow ["*"] with no deny rules gives false, allow ["*"] with deny ["bad.*"]
            // gives true, and allow ["a","b"] gives true.
            bool hasFilters = allowFilterCount switch
            {
                0 => false,
                1 when config.AllowFilter[0] == "*" => false,
                _ => true
            } || denyFilterCount > 0;

            // Checks the FeedId scope first, then each linked feed. This one flag controls every
            // edit, add, configure and delete control on the page.
            var isConnectorManager = WebUserContext.IsAuthorizedForTask(
                ProGetSecuredTask.ManageConnectors,
                feedId: this.FeedId
            ) || connections.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors, f.Feed_Id));

            // Used to warn that metadata caching and filters can be configured but are not applied
            // in the free edition.
            bool isFreeEdition = LicensingInformation.IsFreeEditionOrInvalid;

            // Hidden rows still sit in the table. The Maven Index row shows only for feed type
            // "Maven2", and Advanced options shows when a flag is set or the type is Docker, npm
            // or PyPI. A timeout of 0 or less reads "none"; 90 reads as a formatted 90-second
            // span.
            var tbl = new StyledTable(
                new StyledTableRow("Type", new Div(new FeedIcon(connector.FeedType_Name), connector.FeedType_Name), string.Empty),
                new StyledTableRow("Name", connector.Connector_Name, string.Empty),
                new StyledTableRow("Url", new A(connector.Connector_Url, connector.Connector_Url) { Target = "_blank" }, string.Empty),
                new StyledTableRow("Timeout", config.Timeout > 0 ? TimeSpan.FromSeconds((long)config.Timeout).FormatTimeSpan() : "none", string.Empty),
                new StyledTableRow("Authentication", GetAuthenticationDescription(), string.Empty),
                new StyledTableRow("Maven Index", GetMavenDescription(), AhControls.ToModalLink(new A(ConfigureMavenIndexDownloadPage.BuildUrl(connector.Connector_Id), "[configure]"))) { Visible = connector.FeedType_Name == "Maven2" },
                new StyledTableRow(
                    "Advanced options",
                    new StyledTableCell(
                        new Div("✓ Strip symbol files ") { Visible = config.StripSymbols },
                        new Div("✓ Skip invalid version numbers") { Visible = config.OmitInvalidVersions },
                        new Div("✓ Attempt to search the container registry") { Visible = config.AllowDockerRepositoryListing == true && connector.FeedType_Name == "Docker" },
                        new Div("X Do not attempt to search the container registry") { Visible = config.AllowDockerRepositoryListing != true && connector.FeedType_Name == "Docker" },
                        new Div($"Exact Matches Only - Do not allow partial searching and listing in the {(connector.FeedType_Name == "npm" ? "NPM" : "PyPi")} repository") { Visible = config.ExactMatchOnly == true && (connector.FeedType_Name == "npm" || connector.FeedType_Name == "PyPI") },
                        new Div($"Allow searching and listing in the {(connector.FeedType_Name == "npm" ? "NPM" : "PyPi")} repository") { Visible = config.ExactMatchOnly != true && (connector.FeedType_Name == "npm" || connector.FeedType_Name == "PyPI") }
                    ),
                    string.Empty
                ) { Visible = config.StripSymbols || config.OmitInvalidVersions || connector.FeedType_Name == "Docker" || connector.FeedType_Name == "npm" || connector.FeedType_Name == "PyPI" },
                new StyledTableRow(
                    "Recent errors",
                    new StyledTableCell(GetRecentErrorsDescription(logMessages))
                )
            );

            // Each linked feed gets a row with a link and a remove button. The button is hidden
            // when only one feed is linked, and closing it re-renders this table.
            if (connections.Count > 0)
            {
                foreach (var c in connections)
                    tbl.Rows.Add(
                        new StyledTableRow(
                            "Associated Feed",
                            new A(ManageFeedConnectorsPage.BuildUrl(c.Feed_Id), c.Feed_Name),
                            new SmallDeleteActionButton(ActionHandlerDirective.Create<int, int>(RemoveConnector, c.Feed_Id, ConnectorId), "Are you sure you want to remove this connector from this feed?\n\nNote this will not delete the connector, only disassociate it with the feed.")
                            {
                                Visible = connections.Count > 1,
                                UpdateOnClose = tbl
                            }
                        )
                    );
            }
            else
            {
                // With no linked feeds, a single informational row replaces the feed rows.
                tbl.Rows.Add(
                    new StyledTableRow("Feed", "no feed is associated with this connector", string.Empty)
                );
            }

            // The edit link opens in a modal and passes the feed type name along with the
            // connector id.
            var tacBasic = new TitledContainer(
                new TitledContainerHeading(
                    "Basic Properties",
                    new ModalHyperLink(EditConnectorPage.BuildUrl(this.ConnectorId, connector.FeedType_Name), "edit") { Visible = isConnectorManager }
                ),
                
                tbl
            );

            // The style is error in the free edition, success when caching is on, and information
            // otherwise. Null count and minutes become 0. Example: 500 entries and 60 minutes
            // reads "500 metadata queries are cached for" a formatted one-hour span.
            var tacMetadata = new TitledContainer(
                new TitledContainerHeading(
                    "Metadata Caching",
                    new ModalHyperLink(ConfigureMetadataCachePage.BuildUrl(this.ConnectorId), "edit") { Visible = isConnectorManager },
                    new LiteralHtml(" | ", false) { Visible = isConnectorManager },
                    new A(MetadataCacheOverviewPage.BuildUrl(this.ConnectorId), "status") { Visible = isConnectorManager }
                ),
                new InfoBox(
                    isFreeEdition ? InfoBoxType.Error : config.MetadataCacheEnabled ? InfoBoxType.Success : InfoBoxType.Information,
                    new P("Metadata caching can increase performance and reduce server load for frequently-used queries, especially when connecting to external/public galleries."),
                    new P(new I("Metadata caching is disabled.")) { Visible = !config.MetadataCacheEnabled },
                    new P(new I($"{config.MetadataCacheEntryCount.GetValueOrDefault().FormatCount()} metadata queries are cached for {TimeSpan.FromMinutes((long)config.MetadataCacheMinutes.GetValueOrDefault()).FormatTimeSpan()}.")) { Visible = config.MetadataCacheEnabled },
                    new P(new B("This feature is not available in ProGet Free"), ", so metadata will not actually be cached. But you may still change the configuration.") { Visible = isFreeEdition && config.MetadataCacheEnabled }
                )
            )
            {
                // This visibility also decides the page layout further down.
                Visible = conn.SupportsMetadataCaching
            };

            // Returns a hidden placeholder when the connector type keeps no local index file.
            var sctFile = GetIndexFileStatus();
            // The header row counts toward Rows, which the empty check below relies on.
            var thgFilters = new StyledTable(new StyledTableHeaderRow("Name", "Behavior", new StyledTableHeaderCell()));

            // Deny rules are listed before allow rules. Each delete button sends the list name and
            // the rule's position, and DeleteFilterRule removes the entry at that index from the
            // configuration it reloads. Closing the button refreshes the page.
            for (int i = 0; i < (config.DenyFilter ?? []).Length; i++)
            {
                var rows = thgFilters.Rows;

                rows.Add(
                    new StyledTableRow(
                        config.DenyFilter[i],
                        new InfoBlock("Block") { BlockType = InfoBlockType.Error },
                        new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.Create<int, string, int>(DeleteFilterRule, ConnectorId, "deny", i)) { RefreshOnClose = true })
                        {
                            Visible = isConnectorManager
                        }
                    )
                );
            }

            // Allow rules go in the same table, using the "allow" list name and their own
            // positions.
            for (int i = 0; i < (config.AllowFilter ?? []).Length; i++)
            {
                var rows = thgFilters.Rows;

                rows.Add(
                    new StyledTableRow(
                        config.AllowFilter[i],
                        new InfoBlock("Allow") { BlockType = InfoBlockType.Success },
                        new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.Create<int, string, int>(DeleteFilterRule, ConnectorId, "allow", i)) { RefreshOnClose = true })
                        {
                            Visible = isConnectorManager
                        }
                    )
                );
            }

            // A count of 1 means only the header row exists, so neither list has rules. The
            // placeholder cell spans all three columns.
            if (thgFilters.Rows.Count == 1)
            {
                thgFilters.Rows.Add(new StyledTableRow(new StyledTableCell("No filter rules have been defined.") { ColumnSpan = 3 }));
            }

            string headingTitle = "Package Filters";
            // Both heading links are hidden for users who cannot manage connectors.
            object[] headingButtonsArray = [
                new ModalHyperLink(ConfigureConnectorFilteringPage.BuildUrl(ConnectorId), "configure filtering") { Visible = isConnectorManager },
                new SimplePageControl(" | ", new ModalHyperLink(AddConnectorFilterRulePage.BuildUrl(ConnectorId), "add filter")) { Visible = isConnectorManager }
            ];

            // The introductory paragraph appears only when hasFilters is false. The free-edition
            // notice appears only when filters exist, and the filter mode text is always shown.
            var tacpFilters = new TitledContainer(
                new TitledContainerHeading(headingTitle, headingButtonsArray),
                new InfoBox(
                    isFreeEdition ? InfoBoxType.Error : InfoBoxType.Information,
                    new P(
                        "Connector filters help you curate third-party packages by automatically including trusted package ",
                        "names (such as \"JQuery\" or \"Microsoft.*\") so that you don't have to approve each and every package (and version) as they are published.",
                        "Learn more about ",
                        Privobex.ProGet.WebApplication.Controls.PrivobexDocsLink.ConnectorFilters("Connector Filters"),
                        " in our documentation."
                    ) { Visible = !hasFilters },
                    new P(new I(GetFilterLevelDescription(config.FilterMode))),
                    new P(new B("This feature is not available in ProGet Free"), ", so filters will not actually be applied. But you may still change the configuration.") { Visible = isFreeEdition && hasFilters }
                )
            );

            // Example: allow ["jquery"] with a null or empty deny list adds this warning, because
            // without a block rule every package is admitted.
            if (config.AllowFilter?.Length > 0 && (config.DenyFilter == null || config.DenyFilter.Length == 0))
            {
                tacpFilters.Controls.Add(
                    InfoBox.Error(
                        new B("There are no Block rules defined"),
                        ", which means that all packages will be allowed, regardless of these settings. If you'd like to block all packages except those you explicitly allow, you can add a block filter for \"*\"."
                    )
                );
            }

            // Added after the optional warning, so the rule table and Add Filter button appear
            // below it.
            tacpFilters.Controls.Add(
                thgFilters,
                new ActionButtonContainer(new OpenModalButtonLink(AddConnectorFilterRulePage.BuildUrl(ConnectorId), "Add Filter")) { Visible = isConnectorManager }
            );

            var banner = new ProGetBanner(connector.Connector_Name);
            banner.Add("Feeds", ListFeedsPage.BuildUrl());

            // The feed is looked up only when FeedId is given; a null result falls back to the
            // generic connectors breadcrumb.
            var feed = this.FeedId != null ? Feed.GetFeedOrNull(this.FeedId.Value) : null;
            if (feed != null)
            {
                // Docker feeds link to their repository list, and all other feed types link to
                // their package list.
                banner.Add(feed.FeedName, feed.FeedType == FeedType.Docker ? ListRepositoriesPage.BuildUrl(feed.FeedId) : ListPackagesPage.BuildUrl(feed.FeedId));
                banner.Add("Manage Connectors & Replication", ManageFeedConnectorsPage.BuildUrl(feed.FeedId));
            }
            else
            {
                banner.Add("Connectors", ListConnectorsPage.BuildUrl());
            }

            // When both the metadata section and the local index section are hidden, the basic
            // properties take the full width. Otherwise they share a two-column layout with those
            // two sections stacked on the right.
            this.MainContent.Add(
                banner,
                new ContentContainer(
                    (tacMetadata.Visible == false && sctFile.Visible == false) 
                        ? tacBasic
                        : new TwoColumnContainer(
                            tacBasic,
                            new Div(
                                tacMetadata,
                                sctFile
                            )
                        ),
                    tacpFilters
                )
            );

            // Local functions capture connector and config. An empty user name with a null
            // password is anonymous. A password without a user name is a token, labelled bearer
            // only for npm when UseBearerAuth is true.
            Element GetAuthenticationDescription()
            {
                if (string.IsNullOrEmpty(config.UserName))
                {
                    if (config.Password == null)
                        return new I("anonymous");

                    if (connector.FeedType_Name == "npm" && config.UseBearerAuth == true)
                        return new I("bearer token");

                    return new I("token");
                }

                return new Span("Username: " + config.UserName);
            }
            Element GetMavenDescription()
            {
                // This runs for every connector while the table is built, even though the row is
                // hidden for other types, so non-Maven2 connectors return before touching any
                // scheduled task.
                if (connector.FeedType_Name != "Maven2")
                    return new I("Not a Maven Feed");


                // A null task is shown as "Not Configured" and an inactive task as download
                // disabled.
                var task = FullMavenConnectorIndexScheduledTask.GetOrCreateTask(connector);
                if (task == null)
                    return new InfoBlock(InfoBlockType.Information, "Not Configured")
                    {
                        Solid = false,
                        Title = "The scheduled task to index Maven connector does not exist."
                    };

                if (!task.Active_Indicator)
                    return new I("Download disabled");

                // Only this exact cron text gets the friendly Sunday label; any other expression
                // is shown verbatim.
                if (task.CronExpression_Text == "0 0 2 ? * SUN")
                    return new I("Download Every Sunday at 2AM");
                else
                    return new I($"Custom download schedule ({task.CronExpression_Text})");
            }
            SimplePageControl GetIndexFileStatus()
            {
                if (conn is not ILocalIndexFileConnector)
                    return new SimplePageControl { Visible = false };

                // The purge runs before the read, so records it removes do not appear in the file
                // list or the other-server note.
                DB.ConnectorIndexFiles_PurgeUnknownNodes();

                var files = DB.ConnectorIndexFiles_GetConnectorIndexFiles()
                    .Where(f => f.Connector_Id == this.ConnectorId)
                    .ToList();

                // Picks this server's record by a case-insensitive machine name match; the result
                // is null when this server has none.
                var myFile = files.FirstOrDefault(f => string.Equals(f.Machine_Name, Environment.MachineName, StringComparison.OrdinalIgnoreCase));

                var infoBox = InfoBox.Info(
                    new P(FeedTypes.GetName(connector.FeedType_Name) + " connectors use a locally-stored index file\nto process and cache package metadata from the remote source. This local index file is periodically\nupdated when browsing packages in the ProGet UI or making certain API calls from the client.")
                );

                // The delete link shows only when a record exists and is not locked, so it cannot
                // be used while an update holds the lock.
                var deleteLink = new ActionHyperLink(ActionHandlerDirective.Create<int>(DeleteIndexFile, this.ConnectorId), "delete")
                {
                    RefreshOnClose = true,
                    ConfirmationMessage = "Are you sure you want to delete the local index file?\n\nThis should only be done to troubleshooting purposes (e.g. to force an update), as the file will almost immediately be created again.",
                    Visible = myFile != null && !myFile.Locked_Indicator
                };

                infoBox.Controls.Add(new IndexFileStatus(myFile));

                // The cluster note needs more than one record and an enterprise or load-balanced
                // license. It lists every record except this server's by machine name.
                if (files.Count > 1 && (LicensingInformation.IsEnterpriseEdition || LicensingInformation.IsLoadBalancedOnlyEdition))
                {
                    var otherServers = string.Join(", ", files.Where(f => !ReferenceEquals(f, myFile)).Select(f => f.Machine_Name));
                    infoBox.Controls.Add(
                        new P($"Note that each server in a ProGet Enterprise cluster maintains its own local index file. The above file information\nrefers to the current server (i.e. {Environment.MachineName}); you'll need to view the other servers (i.e. \n{otherServers}) directly to see the file status.")
                    );
                }

                return new TitledContainer(new TitledContainerHeading("Local Index", deleteLink), infoBox);
            }
        }

        /// <summary>
        /// Builds a success "none" block when there are no messages. Otherwise it links to the
        /// diagnostics page for the latest message's connector. Example: 3 messages gives "3
        /// messages (last" plus element 0's local time in the short time format.
        /// </summary>
        private static InfoBlock GetRecentErrorsDescription(IList<LogMessages_Extended> messages)
        {
            if (messages.Count == 0)
                return new InfoBlock(InfoBlockType.Success, "none") { Solid = false };

            var last = messages[0];
            var plural = messages.Count > 1 ? "s" : string.Empty;

            var mostRecentText = $"{messages.Count} message{plural} (last {last.Logged_Date.ToLocalTime().ToShortTimeString()})";
            return new InfoBlock(InfoBlockType.Error, new A(DiagnosticCenterPage.BuildUrl(connectorId: last.Connector_Id), mostRecentText)) { Solid = false };
        }
        /// <summary>
        /// Any mode other than the two named values gets the fully-hidden description.
        /// </summary>
        private static string GetFilterLevelDescription(ConnectorFilterMode mode) => mode switch
        {
            ConnectorFilterMode.ExcludedFromLists => "Packages matching the specified filters cannot be downloaded and are hidden from lists in ProGet.",
            ConnectorFilterMode.PreventDownloadsOnly => "Packages matching the specified filters cannot be downloaded, but are still displayed in ProGet.",
            _ => "Packages matching the specified filters cannot be downloaded and are completely hidden."
        };

        /// <summary>
        /// Permission is checked first. Then the file on this machine is deleted, followed by this
        /// machine's record. File.Delete does not throw for an absent file, so this also clears a
        /// record whose file is already missing.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void DeleteIndexFile(int connectorId)
        {
            GetManageTaskValidatedConnector(connectorId);
            var f = CachedIndexFileMan.GetIndexFilePath(connectorId);
            File.Delete(f);

            DB.ConnectorIndexFiles_DeleteEntry(connectorId, Environment.MachineName);
        }


        /// <summary>
        /// Returns the connector when the user may manage connectors without a feed scope, or for
        /// any feed linked to it. Otherwise it throws SecuredTaskDeniedException naming the current
        /// user.
        /// </summary>
        private static Data.Tables.Connectors GetManageTaskValidatedConnector(int connectorId)
        {
            var conn = DB.Connectors_GetConnector(connectorId);
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors))
                return conn;
            var connections = DB.Connectors_GetFeeds(conn.Connector_Id);
            foreach (var c in connections)
                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors, c.Feed_Id))
                    return conn;

            throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageConnectors, WebUserContext.UserInfo!.Name);
        }

        /// <summary>
        /// Reloads the stored configuration and removes one entry by position. Any mode other than
        /// "allow" edits the deny list. Example: deny ["a","b","c"] with index 1 becomes ["a","c"].
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void DeleteFilterRule(int connectorId, string mode, int index)
        {
            var connector = GetManageTaskValidatedConnector(connectorId);
            var config = ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml);

            var filters = (mode == "allow" ? config.AllowFilter : config.DenyFilter)?.ToList() ?? [];
            filters.RemoveAt(index);
            if (mode == "allow")
                config.AllowFilter = filters.ToArray();
            else
                config.DenyFilter = filters.ToArray();

            // Type, name and URL are passed back unchanged, so only the configuration XML differs
            // after this call.
            DB.Connectors_CreateOrUpdateConnector(
                connector.FeedType_Name,
                connector.Connector_Name,
                connector.Connector_Url,
                config.ToXml(),
                connectorId
            );
        }

        /// <summary>
        /// Checks the manage-connectors privilege for this specific feed, then removes only the
        /// feed-to-connector link. The connector itself stays, as the confirmation text states.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void RemoveConnector(int feedId, int connectorId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageConnectors, feedId);
            DB.Feeds_DeleteFeedConnector(feedId, connectorId);
        }
    }
}
