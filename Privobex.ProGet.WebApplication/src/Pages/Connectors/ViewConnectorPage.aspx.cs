/*
 * Renders the detail page for one connector, chosen by the ConnectorId query argument, and hosts
 * the Ajax handlers behind its delete buttons. CreateChildControls loads the connector row, its
 * log messages, its associated feeds and its parsed XML configuration once. Those values then feed
 * the properties table, the metadata-cache panel, the local index panel and the filter-rule table,
 * some of them through local functions that capture them. Edit links and delete buttons appear
 * only for users who may manage connectors on the passed feed or on any associated feed. The
 * static handlers DeleteFilterRule, RemoveConnector and DeleteIndexFile each re-check that
 * permission themselves before changing the database or disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet;
using Privobex.ProGet.Administration;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.ScheduledTasks.Maven;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using DB = Privobex.ProGet.Data.DB;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    /// <summary>
    /// Viewing needs ViewFeedDetails. Every change the page can trigger goes through a static Ajax
    /// handler that does its own ManageFeedConnectors check.
    /// </summary>
    [CanonicalUrl("/connector/connector")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewFeedDetails)]
    internal sealed class ViewConnectorPage : ProGetSimplePage, Security.IScopedByFeed
    {
        [QueryStringArgument]
        public int ConnectorId { get; set; }

        /// <summary>
        /// Optional feed context. When it resolves to a feed, the breadcrumb leads back through
        /// that feed and the edit check tries it first. Otherwise the breadcrumb falls back to the
        /// connector list.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }

        /// <summary>
        /// Passing feedId keeps the feed context in the link, so the built page shows the
        /// feed-specific breadcrumb and permission check.
        /// </summary>
        public static string BuildUrl(int connectorId, int? feedId = null)
        {
            return HttpArgumentProvider.BuildUrl<ViewConnectorPage>(
                Arg("ConnectorId", connectorId),
                Arg("FeedId", feedId)
            );
        }

        protected override void CreateChildControls()
        {
            // A missing connector ends the request with a 404 before any other query runs.
            var connector = DB.Connectors_GetConnector(this.ConnectorId, null) ?? throw new HttpException(404, $"Connector (ID={this.ConnectorId}) not found.");
            // These messages are handed to GetRecentErrorsDescription, which treats the first
            // entry as the most recent.
            var logs = DB.LogMessages_GetMessages(null, null, null, 30, null, this.ConnectorId);
            // This runtime connector object is used only for capability checks:
            // SupportsMetadataCaching and whether it implements ILocalIndexFileConnector.
            var conn = Connector.GetConnector(connector);

            this.Title = connector.Connector_Name + " Connector";

            var feeds = DB.Connectors_GetFeeds(this.ConnectorId);

            // Parsed once and reused by the whole page, including the local functions at the end
            // of this method.
            var config = ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml);

            var numAllowRules = config.AllowFilter?.Length ?? 0;
            var numDenyRules = config.DenyFilter?.Length ?? 0;
            // A lone allow rule of "*" with no deny rules counts as unfiltered. AllowFilter ["*"]
            // with DenyFilter null gives 1 and 0, so false. ["*","Foo.*"] gives true, and so does
            // any deny rule. This flag drives the intro text and the free-edition warning in the
            // filter panel.
            var hasFilters = (numAllowRules > 1 || (numAllowRules == 1 && config.AllowFilter[0] != "*")) || numDenyRules > 0;

            // The user may edit if they may manage connectors on the feed given in the URL (or
            // globally when FeedId is null), or on any feed this connector is attached to.
            var isEditAuthorized = Security.WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedConnectors, this.FeedId)
                                || feeds.Any(f => Security.WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedConnectors, f.Feed_Id));

            var isFreeOrInvalidLicense = LicensingInformation.IsFreeEditionOrInvalid;

            var infoTable = new StyledTable(
                new StyledTableRow(
                    "Type",
                    new Div(
                        new FeedIcon(connector.FeedType_Name),
                        connector.FeedType_Name
                    ),
                    string.Empty
                ),
                new StyledTableRow("Name", connector.Connector_Name, string.Empty),
                new StyledTableRow(
                    "Url",
                    new A(connector.Connector_Url, connector.Connector_Url)
                    {
                        Target = "_blank"
                    },
                    string.Empty
                ),
                new StyledTableRow("Timeout", config.Timeout > 0 ? WUtil.FormatTimeSpan(TimeSpan.FromSeconds(config.Timeout)) : "none", string.Empty),
                new StyledTableRow("Authentication", getAuthenticationDescription(), string.Empty),
                new StyledTableRow("Maven Index", getMavenIndexDescription(), AhControls.ToModalLink<A>(new A(ConfigureMavenIndexDownloadPage.BuildUrl(connector.Connector_Id), "[configure]")))
                {
                    // getMavenIndexDescription has already run for every feed type when this row
                    // is built. For non-Maven types it returns early, and the row is hidden here.
                    Visible = connector.FeedType_Name == "Maven2"
                },
                new StyledTableRow(
                    (object)"Advanced options",
                    new StyledTableCell(
                        new Div("✓ Strip symbol files ") { Visible = config.StripSymbols },
                        new Div("✓ Skip invalid version numbers") { Visible = config.OmitInvalidVersions },
                        new Div("✓ Attempt to search the container registry") { Visible = config.AllowDockerRepositoryListing == true && connector.FeedType_Name == "Docker" },
                        new Div("X Do not attempt to search the container registry") { Visible = config.AllowDockerRepositoryListing != true && connector.FeedType_Name == "Docker" },
                        new Div("Exact Matches Only - Do not allow partial searching and listing in the " + (connector.FeedType_Name == "npm" ? "NPM" : "PyPi") + " repository") { Visible = config.ExactMatchOnly == true && (connector.FeedType_Name == "npm" || connector.FeedType_Name == "PyPI") },
                        new Div("Allow searching and listing in the " + (connector.FeedType_Name == "npm" ? "NPM" : "PyPi") + " repository") { Visible = config.ExactMatchOnly != true && (connector.FeedType_Name == "npm" || connector.FeedType_Name == "PyPI") }
                    ),
                    string.Empty
                )
                {
                    // Each advanced line hides itself when it does not apply. This outer check
                    // hides the whole row when none of the flags is set and the feed type has no
                    // type-specific lines, so no empty cell is shown.
                    Visible = config.StripSymbols
                        || config.OmitInvalidVersions
                        || connector.FeedType_Name == "Docker"
                        || connector.FeedType_Name == "npm"
                        || connector.FeedType_Name == "PyPI"
                },
                new StyledTableRow("Recent errors", new StyledTableCell(GetRecentErrorsDescription(logs)))
            );

            // Adds one row per associated feed. The remove button is shown only when there are two
            // or more feeds, so the last association cannot be removed from this page.
            if (feeds.Count > 0)
            {
                foreach (var feed in feeds)
                {
                    // UpdateOnClose re-renders only the properties table after the confirmation
                    // dialog, not the whole page.
                    infoTable.Rows.Add(
                        new StyledTableRow(
                            "Associated Feed",
                            new A(ManageFeedConnectorsPage.BuildUrl(feed.Feed_Id), feed.Feed_Name),
                            new SmallDeleteActionButton(
                                ActionHandlerDirective.Create<int, int>(RemoveConnector, feed.Feed_Id, ConnectorId),
                                "Are you sure you want to remove this connector from this feed?\n\nNote this will not delete the connector, only disassociate it with the feed."
                            )
                            {
                                UpdateOnClose = infoTable,
                                Visible = feeds.Count > 1
                            }
                        )
                    );
                }
            }
            else
            {
                // With no feeds there is no remove button at all; the placeholder keeps the
                // three-column shape with an empty third cell.
                infoTable.Rows.Add(new StyledTableRow("Feed", "no feed is associated with this connector", string.Empty));
            }

            var basicPropertiesContainer = new TitledContainer(
                new TitledContainerHeading("Basic Properties", new ModalHyperLink(EditConnectorPage.BuildUrl(ConnectorId, connector.FeedType_Name), "edit")
                {
                    Visible = isEditAuthorized
                }),
                infoTable
            );

            // Box style: Warning on a free or invalid license whatever the settings, otherwise
            // Success when caching is on and Info when it is off. Null count or minutes values
            // display as 0 through GetValueOrDefault.
            var metadataCacheContainer = new TitledContainer(new TitledContainerHeading(
                    "Metadata Caching",
                    new ModalHyperLink(ConfigureMetadataCachePage.BuildUrl(ConnectorId), "edit") { Visible = isEditAuthorized },
                    new LiteralHtml(" | ", false) { Visible = isEditAuthorized },
                    new A(MetadataCacheOverviewPage.BuildUrl(ConnectorId), "status") { Visible = isEditAuthorized }
                ),
                new InfoBox(
                    isFreeOrInvalidLicense ? InfoBoxType.Warning : (config.MetadataCacheEnabled ? InfoBoxType.Success : InfoBoxType.Info),
                    new P("Metadata caching can increase performance and reduce server load for frequently-used queries, especially when connecting to external/public galleries."),
                    new P(new I("Metadata caching is disabled.")) { Visible = !config.MetadataCacheEnabled },
                    new P(new I(WUtil.FormatCount(config.MetadataCacheEntryCount.GetValueOrDefault()) + " metadata queries are cached for " + WUtil.FormatTimeSpan(TimeSpan.FromMinutes(config.MetadataCacheMinutes.GetValueOrDefault()))  + ".")) { Visible = config.MetadataCacheEnabled },
                    new P(new B("This feature is not available in ProGet Free"), ", so metadata will not actually be cached. But you may still change the configuration.") { Visible = isFreeOrInvalidLicense && config.MetadataCacheEnabled }
                )
            )
            {
                // Hidden for connector types without metadata caching. The layout choice further
                // down reads this Visible flag.
                Visible = conn.SupportsMetadataCaching
            };

            // Returns a hidden placeholder for connectors without a local index file, and the
            // layout check reads its Visible flag too.
            var indexFileStatusContainer = getIndexFileStatusContainer();

            // The table starts with its header row, so a row count of 1 later means no rules were
            // added.
            var cachingRulesTable = new StyledTable(new StyledTableHeaderRow("Name", "Behavior", new StyledTableHeaderCell()));
            var denyRules = config.DenyFilter ?? Array.Empty<string>();
            // Deny rules are listed first, then allow rules. Each delete button carries the list
            // name and the rule's position within that list, which is how DeleteFilterRule finds
            // it. For DenyFilter ["a","b"], deleting "b" posts ("deny", 1). RefreshOnClose reloads
            // the page so the positions are rebuilt after a removal.
            for (int index = 0; index < denyRules.Length; index++)
            {
                var rule = denyRules[index];
                cachingRulesTable.Rows.Add(
                    new StyledTableRow(
                        rule,
                        new InfoBlock("Block") { BlockType = InfoBlockType.Error },
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(ActionHandlerDirective.Create<int, string, int>(DeleteFilterRule, ConnectorId, "deny", index)) { RefreshOnClose = true }
                        )
                        { Visible = isEditAuthorized  }
                    )
                );
            }
            var allowRules = config.AllowFilter ?? Array.Empty<string>();
            for (int index = 0; index < allowRules.Length; index++)
            {
                var rule = allowRules[index];
                cachingRulesTable.Rows.Add(
                    new StyledTableRow(
                        rule,
                        new InfoBlock("Allow") { BlockType = InfoBlockType.Success },
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(ActionHandlerDirective.Create<int, string, int>(DeleteFilterRule, ConnectorId, "allow", index)) { RefreshOnClose = true }
                        )
                        { Visible = isEditAuthorized }
                    )
                );
            }
            // Only the header row is present, so the single placeholder cell spans all three
            // columns.
            if (cachingRulesTable.Rows.Count == 1)
            {
                cachingRulesTable.Rows.Add(
                    new StyledTableRow(new StyledTableCell("No filter rules have been defined.") { ColumnSpan = 3 })
                );
            }

            var cachingRulesContainer = new TitledContainer(
                new TitledContainerHeading(
                    "Package Filters",
                    new ModalHyperLink(ConfigureConnectorFilteringPage.BuildUrl(ConnectorId), "configure filtering") { Visible = isEditAuthorized },
                    new SimplePageControl(" | ", new ModalHyperLink(AddConnectorFilterRulePage.BuildUrl(ConnectorId), "add filter")) { Visible = isEditAuthorized }
                ),
                new InfoBox(isFreeOrInvalidLicense ? InfoBoxType.Warning : InfoBoxType.Info,
                    new P(
                        "Connector filters help you curate third-party packages by automatically including trusted package ",
                        "names (such as \"JQuery\" or \"Microsoft.*\") so that you don't have to approve each and every package (and version) as they are published.",
                        "Learn more about ", PrivobexDocsLink.ConnectorFilters("Connector Filters"), " in our documentation."
                    )
                    {
                        Visible = !hasFilters
                    },
                    new P(new I(GetFilterLevelDescription(config.FilterMode))),
                    new P(new B("This feature is not available in ProGet Free"), ", so filters will not actually be applied. But you may still change the configuration.") { Visible = isFreeOrInvalidLicense && hasFilters }
                )
            );

            // Warns when allow rules exist but there is not a single deny rule. Per the message,
            // nothing is blocked in that state, so the allow list has no effect.
            if (config.AllowFilter?.Length > 0 && (config.DenyFilter == null || config.DenyFilter.Length == 0))
            {
                cachingRulesContainer.Controls.Add(
                    InfoBox.Error(new B("There are no Block rules defined"), ", which means that all packages will be allowed, regardless of these settings. If you'd like to block all packages except those you explicitly allow, you can add a block filter for \"*\".")
                );
            }

            cachingRulesContainer.Controls.Add(
                cachingRulesTable,
                new ActionButtonContainer(new OpenModalButtonLink(AddConnectorFilterRulePage.BuildUrl(ConnectorId), "Add Filter")) { Visible = isEditAuthorized }
            );

            var banner = new ProGetBanner(connector.Connector_Name);
            banner.Add("Feeds", ListFeedsPage.BuildUrl());

            // The current feed is looked up only when FeedId was supplied. Without a resolved
            // feed, the generic connector-list breadcrumb is used.
            var currentFeed = this.FeedId != null ? Feed.GetFeed(this.FeedId.Value) : null;
            if (currentFeed != null)
            {
                // Docker feeds link to their repository list; every other type links to its
                // package list.
                banner.Add(currentFeed.FeedName, currentFeed.FeedType == FeedType.Docker ? ListRepositoriesPage.BuildUrl(this.FeedId) : ListPackagesPage.BuildUrl(this.FeedId));
                banner.Add("Manage Connectors & Replication", ManageFeedConnectorsPage.BuildUrl(this.FeedId));
            }
            else
            {
                banner.Add("Connectors", ListConnectorsPage.BuildUrl());
            }

            var mainContent = this.MainContent;
            // The two-column layout is used only when at least one side panel is visible;
            // otherwise the properties container sits alone above the filter panel.
            mainContent.Add(
                banner,
                new ContentContainer(
                    metadataCacheContainer.Visible == false && indexFileStatusContainer.Visible == false ? basicPropertiesContainer : new TwoColumnContainer(basicPropertiesContainer, new Div(
                        metadataCacheContainer,
                        indexFileStatusContainer
                    )),cachingRulesContainer
                )
            );

            // Without a user name, a null password means anonymous. An npm connector with
            // UseBearerAuth true shows bearer token, and any other password shows token. An empty
            // password is not null, so it still shows token. With a user name, only the name is
            // shown.
            Element getAuthenticationDescription()
            {
                if (string.IsNullOrEmpty(config.UserName))
                {
                    if (config.Password == null)
                        return new I("anonymous");

                    if ((connector.FeedType_Name == "npm") && config.UseBearerAuth == true)
                        return new I("bearer token");

                    return new I("token");
                }
                else
                    return new Span("Username: " + config.UserName);
            }
            // The text describes the Maven index download schedule. Non-Maven2 connectors get a
            // placeholder, because this runs for every connector while the row is built.
            Element getMavenIndexDescription()
            {
                if (connector.FeedType_Name != "Maven2")
                    return new I("Not a Maven Feed");

                var task = FullMavenConnectorIndexScheduledTask.GetOrCreateTask(connector);
                // A null task is shown as a warning badge, with the tooltip explaining that the
                // indexing task is missing.
                if (task == null)
                    return new InfoBlock(InfoBlockType.Warning, "Not Configured") { Solid = false, Title = "The scheduled task to index Maven connector does not exist." };

                if (!task.Active_Indicator)
                    return new I("Download disabled");

                // Only this exact cron string gets the friendly label. Any other text, even an
                // equivalent schedule, is shown raw in parentheses.
                if (task.CronExpression_Text == "0 0 2 ? * SUN")
                    return new I("Download Every Sunday at 2AM");

                return new I("Custom download schedule (" + task.CronExpression_Text + ")");
            }
            SimplePageControl getIndexFileStatusContainer()
            {
                // Connectors without a local index file get an invisible control, which the layout
                // check treats as absent.
                if (conn is not ILocalIndexFileConnector)
                    return new SimplePageControl() { Visible = false };

                DB.ConnectorIndexFiles_PurgeUnknownNodes();
                // All index-file rows are read, then filtered in memory to this connector. Each
                // row belongs to one machine.
                var indexFiles = DB.ConnectorIndexFiles_GetConnectorIndexFiles()
                    .Where(f => f.Connector_Id == this.ConnectorId)
                    .ToList();

                // Picks this server's row by machine name, ignoring case. It is null when this
                // machine has no entry yet.
                var myFile = indexFiles.FirstOrDefault(f => string.Equals(f.Machine_Name, Environment.MachineName, StringComparison.OrdinalIgnoreCase));

                var indexFileStatusInfoBox = InfoBox.Info(
                    new P(
                        $"{FeedTypes.GetName(connector.FeedType_Name)} connectors use a locally-stored index file\n" +
                        "to process and cache package metadata from the remote source. This local index file is periodically\n" +
                        "updated when browsing packages in the ProGet UI or making certain API calls from the client."
                    ),
                    new IndexFileStatus(myFile)
                );

                // The delete link shows only when this machine's row exists and is not locked.
                // With a null row, the comparison null == false is false, so the link stays
                // hidden.
                var couldNotDeleteHyperLink = new ActionHyperLink(ActionHandlerDirective.Create<int>(DeleteIndexFile, this.ConnectorId), "delete")
                {
                    RefreshOnClose = true,
                    ConfirmationMessage = "Are you sure you want to delete the local index file?\n\nThis should only be done to troubleshooting purposes (e.g. to force an update), as the file will almost immediately be created again.",
                    Visible = myFile?.Locked_Indicator == false
                };

                // The cluster note appears only when several machines hold rows for this connector
                // and the edition is one that runs multiple servers. It names every other machine,
                // so users know where to look.
                if (indexFiles.Count > 1)
                {
                    if (LicensingInformation.IsEnterpriseEdition || LicensingInformation.IsLoadBalancedOnlyEdition)
                    {
                        indexFileStatusInfoBox.Controls.Add(new P(
                            $"Note that each server in a ProGet Enterprise cluster maintains its own local index file. The above file information\n" +
                            $"refers to the current server (i.e. {Environment.MachineName}); you'll need to view the other servers (i.e. \n" +
                            string.Join(", ", indexFiles.Where(f => f != myFile).Select(f => f.Machine_Name)) + ") directly to see the file status."
                        ));
                    }
                }

                return new TitledContainer(
                    new TitledContainerHeading("Local Index", couldNotDeleteHyperLink),
                    indexFileStatusInfoBox
                );
            }
        }

        /// <summary>
        /// Renders the status badge for this machine's index file. It auto-refreshes while the file
        /// is locked, meaning an update is in progress.
        /// </summary>
        private sealed class IndexFileStatus : SimplePageControl
        {
            private readonly Tables.ConnectorIndexFiles myFile;

            public IndexFileStatus(Tables.ConnectorIndexFiles myFile)
            {
                this.myFile = myFile;
            }

            protected override Task InitializeAsync()
            {
                var status = CreateStatus(this.myFile);

                // Info means the file is locked. The badge is then wrapped in an Ajax renderer
                // that refreshes on an interval of 1000. During a partial render the wrapper is
                // kept even for other states, with interval 0, so the refreshed region is replaced
                // in place.
                if (status.BlockType == InfoBlockType.Info || this.Page.IsPartialRender())
                {
                    this.Controls.Add(new AjaxContentRenderer(status) { RefreshInterval = status.BlockType == InfoBlockType.Info ? 1000 : 0 });
                }
                else
                {
                    this.Controls.Add(status);
                }

                return base.InitializeAsync();
            }

            private static InfoBlock CreateStatus(Tables.ConnectorIndexFiles myFile)
            {
                // Four outcomes: no row gives Warning; a locked row gives Info with the last
                // status text; an unlocked row with the file on disk gives Success; an unlocked
                // row whose file is gone gives Error.
                var status = new InfoBlock() { Solid = false };

                if (myFile == null)
                {
                    status.Controls.Add("The local index does not yet exist; try browsing to a connector.");
                    status.BlockType = InfoBlockType.Warning;
                }
                else if (myFile.Locked_Indicator)
                {
                    var text = myFile.LastStatus_Text ?? "unspecified";
                    status.Controls.Add(text);
                    status.Title = WUtil.FormatUtcDateTime(myFile.Updated_Date, DateTimeFormat.Full);
                    status.BlockType = InfoBlockType.Info;
                }
                else
                {
                    // Checks the file on this server's disk, so the result describes only the
                    // current machine.
                    var fileInfo = new System.IO.FileInfo(CachedIndexFileMan.GetIndexFilePath(myFile.Connector_Id));
                    if (fileInfo.Exists)
                    {
                        status.Controls.Add("The local index was last updated " + WUtil.FormatUtcDateTime(myFile.Updated_Date, DateTimeFormat.Relative));
                        status.BlockType = InfoBlockType.Success;
                        // The tooltip carries the machine, full path, size and disk modification
                        // time. The visible text uses the row's updated date instead.
                        status.Title = $"Machine: {Environment.MachineName}\nFile path: {fileInfo.FullName}\nFile size: {WUtil.FormatSize(fileInfo.Length)}\nModified: {WUtil.FormatUtcDateTime(fileInfo.LastWriteTimeUtc, DateTimeFormat.Full)}";
                    }
                    else
                    {
                        status.Controls.Add("The local index file is missing; click \"delete\" to recreate it");
                        status.BlockType = InfoBlockType.Error;
                    }
                }

                return status;
            }
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [ForceManualTaskValidation]
        private static void DeleteIndexFile(int connectorId)
        {
            // The returned connector is not needed here. The call is made for its permission
            // check, which throws before anything is deleted.
            GetManageTaskValidatedConnector(connectorId);

            var fileName = CachedIndexFileMan.GetIndexFilePath(connectorId);

            // File.Delete does not throw when the file is already gone, so the database entry is
            // still removed in that case.
            System.IO.File.Delete(fileName);
            // Only this machine's entry is removed; other cluster servers keep their own rows and
            // files.
            Data.DB.ConnectorIndexFiles_DeleteEntry(connectorId, Environment.MachineName);
        }

        /// <summary>
        /// Global ManageFeedConnectors permission is enough. Without it, the user needs that
        /// permission on at least one feed the connector is attached to, or
        /// SecuredTaskDeniedException is thrown.
        /// </summary>
        private static Tables.Connectors GetManageTaskValidatedConnector(int connectorId)
        {
            var connector = DB.Connectors_GetConnector(connectorId, null);

            if (!Privobex.ProGet.WebApplication.Security.WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedConnectors, null))
            {
                var feeds = Privobex.ProGet.Data.DB.Connectors_GetFeeds(connector.Connector_Id);

                if (!feeds.Any(f => Privobex.ProGet.WebApplication.Security.WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedConnectors, f.Feed_Id)))
                    throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageFeedConnectors, Security.WebUserContext.UserInfo.Name);
            }

            return connector;
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [ForceManualTaskValidation]
        private static void DeleteFilterRule(int connectorId, string mode, int index)
        {
            var connector = GetManageTaskValidatedConnector(connectorId);

            var config = ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml);

            // Any mode other than "allow" edits the deny list. The index must fall within the list
            // as it stands now. A null list becomes empty, so any index then throws
            // ArgumentOutOfRangeException.
            var rules = (mode == "allow" ? config.AllowFilter : config.DenyFilter)?.ToList() ?? new List<string>();
            rules.RemoveAt(index);

            if (mode == "allow")
                config.AllowFilter = rules.ToArray();
            else
                config.DenyFilter = rules.ToArray();

            // The connector is saved again with its existing type, name and URL; only the
            // configuration XML changes.
            DB.Connectors_CreateOrUpdateConnector(connector.FeedType_Name, connector.Connector_Name, connector.Connector_Url, config.ToXml(), connectorId);
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [ForceManualTaskValidation]
        private static void RemoveConnector(int feedId, int connectorId)
        {
            // Permission is checked against this one feed only, unlike the connector-level check
            // used by the other handlers.
            Security.WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeedConnectors, feedId);
            DB.Feeds_DeleteFeedConnector(feedId, connectorId);
        }

        /// <summary>
        /// The badge is Success "none" for an empty list. Otherwise it is an Error link to the
        /// diagnostics page showing the count and the time of the first message.
        /// </summary>
        private static InfoBlock GetRecentErrorsDescription(IList<Tables.LogMessages_Extended> messages)
        {
            if (messages.Count == 0)
            {
                return new InfoBlock(InfoBlockType.Success, "none")
                {
                    Solid = false
                };
            }

            var latestMessage = messages[0];
            // The plural suffix is added only above one: 1 gives "1 message", 3 gives "3
            // messages".
            var suffix = messages.Count > 1 ? "s" : string.Empty;

            // The logged time is converted with ToLocalTime, so the short time shown follows the
            // server's time zone.
            return new InfoBlock(
                InfoBlockType.Error,
                new A(
                    DiagnosticCenterPage.BuildUrl(null, latestMessage.Connector_Id),
                    $"{messages.Count} message{suffix} (last {latestMessage.Logged_Date.ToLocalTime().ToShortTimeString()})"
                )
            )
            {
                Solid = false
            };
        }

        /// <summary>
        /// Block and HideOnly differ in whether matching packages stay listed. Any other mode falls
        /// back to the fully-hidden wording.
        /// </summary>
        private static string GetFilterLevelDescription(ConnectorFilterMode mode)
        {
            switch (mode)
            {
                case ConnectorFilterMode.Block:
                    return "Packages matching the specified filters cannot be downloaded and are hidden from lists in ProGet.";
                case ConnectorFilterMode.HideOnly:
                    return "Packages matching the specified filters cannot be downloaded, but are still displayed in ProGet.";
                default:
                    return "Packages matching the specified filters cannot be downloaded and are completely hidden.";
            }
        }
    }
}
