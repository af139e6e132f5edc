/*
 * Renders the administration page for one feed. It loads the feed by the query-string id, then
 * builds a properties panel followed by panels chosen by feed type and by whether sync settings
 * exist. Sync feeds get only a sync panel. Maven feeds get an index panel and a connector table,
 * npm and Bower feeds get a connector table, and other types get NuGet-style connectors and
 * license filters (except ProGetDeploy) plus adapters. Each panel is appended to MainContent in
 * call order, so the order of calls in CreateChildControls is the order on screen. Edit and add
 * actions open modal pages, while row deletes call the static Ajax methods at the end, each of
 * which checks authorization for the feed before running its delete procedure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensibility.Adapters.Feeds;
using Privobex.ProGet.Extensibility.Management;
using Privobex.ProGet.Messaging;
using Privobex.ProGet.Packages;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Connectors;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Maintenance;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Sync;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using StatusImg = Privobex.ProGet.WebApplication.Controls.StatusImg;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds
{
    /// <summary>
    /// Only users authorized for the Admin_ManageFeeds task reach the page; the canonical URL is
    /// the base that BuildUrl extends with the FeedId argument.
    /// </summary>
    [SecuredTaskRequired(SecuredTask.Admin_ManageFeeds)]
    [CanonicalUrl("/administration/feeds/edit-feed")]
    internal sealed class EditFeedPage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// Bound from the FeedId query-string argument; every panel and modal link on the page is
        /// built for this feed, and an id with no matching feed makes CreateChildControls throw.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }
        /// <summary>
        /// Exposes the same id through IScopedByFeed as a nullable int; here it always has a value,
        /// since FeedId is a plain int.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Builds this page's URL with FeedId as the query argument; for example, BuildUrl(7) adds
        /// FeedId=7 to the canonical path.
        /// </summary>
        public static string BuildUrl(int feedId)
        {
            return BuildBaseUrl<EditFeedPage>(Arg("FeedId", feedId));
        }

        /// <summary>
        /// Builds the whole page on each request from fresh database reads: the feed row, its sync
        /// settings, then type-specific data. Panels are added in a fixed order: properties, type
        /// panels, footer.
        /// </summary>
        protected override void CreateChildControls()
        {
            var feed = StoredProcs.Feeds_GetFeed(this.FeedId).Execute();
            // A missing feed ends the request with an HttpArgumentException naming the bad id,
            // before any control is added.
            if (feed == null) throw new HttpArgumentException("feedId", this.FeedId + " does not represent a valid feed.");

            // A non-null result marks the feed as a sync feed. That changes the Type label in the
            // properties panel and replaces every type-specific panel with the sync panel.
            var syncInfo = StoredProcs.Feeds_GetSyncSettings(feed.Feed_Id).Execute();

            // The title is reused as the heading of the properties panel, so it must be set before
            // CreateFeedPropertiesControls runs.
            this.Title = $"Edit {feed.Feed_Name} Feed";
            // The last breadcrumb entry has an empty URL because it stands for the current page.
            this.MainContent.Add(new Breadcrumb(
                new Tuple<string, string>("Administration", AdministrationOverviewPage.BuildUrl()),
                new Tuple<string, string>("Feeds", FeedsOverviewPage.BuildUrl()),
                new Tuple<string, string>(feed.Feed_Name, string.Empty)
           ));

            // Added first for every feed that exists, so it heads the page whatever panels follow.
            this.CreateFeedPropertiesControls(feed, syncInfo != null);

            if (syncInfo == null)
            {
                // Feed type decides which panels follow. The Maven, npm and Bower branches each
                // load their own connector rows, and the final branch covers every other type.
                if (feed.FeedType_Code == FeedTypes.Maven)
                {
                    var result = StoredProcs.Feeds_GetMavenFeed(feed.Feed_Id).Execute();

                    // Both Maven panels read the first MavenFeeds_Extended row, so the procedure
                    // must return at least one row for a Maven feed; otherwise First() throws
                    // InvalidOperationException.
                    this.CreateMavenIndexingControls(result.MavenFeeds_Extended.First());
                    this.CreateMavenConnectorControls(result.MavenFeeds_Extended.First(), result.MavenFeedConnectors_Extended);
                }
                else if (feed.FeedType_Code == FeedTypes.Npm)
                {
                    // Only the connector rows of the npm result are used here.
                    var connectors = StoredProcs.Feeds_GetNpmFeed(feed.Feed_Id).Execute().NpmFeedConnectors_Extended;
                    this.CreateNpmConnectorControls(feed, connectors);
                }
                else if (feed.FeedType_Code == FeedTypes.Bower)
                {
                    // Bower connector rows come from their own procedure rather than a feed-wide
                    // result.
                    var connectors = StoredProcs.BowerConnectors_GetConnectors(feed.Feed_Id).Execute();
                    this.CreateBowerConnectorControls(feed, connectors);
                }
                else
                {
                    // ProGetDeploy feeds skip connectors and license filters but still get the
                    // adapters panel.
                    if (feed.FeedType_Code != FeedTypes.ProGetDeploy)
                    {
                        // Connectors and then license filters are appended, in that order, before
                        // the adapters panel.
                        this.CreateConnectorControls(feed);
                        this.CreateLicenseUrlsControls(feed);
                    }
                    this.CreateFeedAdaptersControls(feed);
                }
            }
            else
            {
                // Sync feeds show only the sync panel; no connectors, license filters, adapters or
                // Maven index appear.
                this.CreateSyncControls(feed, syncInfo);
            }

            // Footer paragraph pointing to the feeds overview. It is visible only when
            // Feeds_GetFeeds called with "Y" returns exactly one row, and hidden for zero rows or
            // for two or more.
            this.MainContent.Add(
                new SimpleHtml.P
                {
                    InnerHtml = $"<b>Need additional feeds?</b> If you'd like to add another feed to ProGet, you can do so on the <a href=\"{FeedsOverviewPage.BuildUrl()}\">feeds overview page</a>.",
                    Style = "border-top:solid 1px black;margin-top:20px",
                    Visible = StoredProcs.Feeds_GetFeeds("Y").ExecuteDataTable().Rows.Count == 1
                }
            );
        }

        /// <summary>
        /// Adds the heading and properties table at the top of the page; isSyncFeed only changes
        /// the Type row label.
        /// </summary>
        private void CreateFeedPropertiesControls(Feeds feed, bool isSyncFeed)
        {
            // Picks the URL prefix by feed type, compared case-insensitively, and appends the
            // escaped feed name. An npm feed named "my feed" gives "/npm/my%20feed", while NuGet,
            // Chocolatey, ProGetDeploy and any other type fall to "/nuget/".
            var feedUrl = PrivobexLib.Util.Switch<string, string>(feed.FeedType_Code, StringComparer.OrdinalIgnoreCase)
                .Case(FeedTypes.Npm, "/npm/")
                .Case(FeedTypes.Bower, "/bower/")
                .Case(FeedTypes.Maven, "/maven2/")
                .Default("/nuget/")
                .End() + Uri.EscapeUriString(feed.Feed_Name);

            // While cleanup runs, the row shows a spinner with a link to the cleanup status page;
            // otherwise it shows the next scheduled run and a modal link to change the schedule.
            Control cleanupStatusControl;
            if (feed.FeedStatus_Code == FeedStatusTypes.CleanupInProgress)
            {
                cleanupStatusControl = new SimpleHtml.Span(
                    new StatusImg { Status = StatusType.Loading },
                    " Cleanup in progress ",
                    new SimpleHtml.A("[view status]") { Href = FeedCleanupStatusPage.BuildUrl(this.FeedId) }
                );
            }
            else
            {
                // NextCleanup_Date is converted with ToLocalTime, so the date and time shown
                // follow the server's local time zone.
                var next = feed.NextCleanup_Date.ToLocalTime();
                cleanupStatusControl = new SimpleHtml.Span(
                    "Scheduled for " + next.ToShortDateString() + " at " + next.ToShortTimeString(),
                    " ",
                    new ModalHyperLink
                    {
                        Text = "[change]",
                        NavigateUrl = ScheduleFeedCleanupPage.BuildUrl(this.FeedId)
                    }
                );
            }

            // Display name from DataDomain for the type code; for a sync feed it is wrapped, so a
            // type name X is shown as "MyGet (X)".
            string type = DataDomain<FeedTypes>.GetName(feed.FeedType_Code);
            if (isSyncFeed) type = "MyGet (" + type + ")";

            // Row visibility depends on type: Disk Path is hidden for npm and Bower, Bulk Import
            // Drop Path for Bower and Maven, Cache Packages for Bower, and Cleanup for npm and
            // Bower; the other rows always show. GetFeedDiskPath is still evaluated when its row
            // is hidden, and for NuGet-style feeds it makes one more database call.
            var pm = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Feed Properties")
                    {
                        ColumnSpan = 2
                    }
                ),
                new StyledTableRow(
                    new SimpleHtml.B("Name"),
                    feed.Feed_Name
                ),
                new StyledTableRow(
                    new SimpleHtml.B("Description"),
                    string.IsNullOrWhiteSpace(feed.Feed_Description) ? (object)new LiteralControl("<i>no description</i>") : new HtmlEncodedLiteral(feed.Feed_Description)
                ),
                new StyledTableRow(
                    new SimpleHtml.B("Feed URL"),
                    new SimpleHtml.A(feedUrl) { Href = feedUrl }
                ),
                new StyledTableRow(
                    new SimpleHtml.B("Feed Disk Path"),
                    GetFeedDiskPath(feed)
                )
                {
                    Visible = feed.FeedType_Code != FeedTypes.Npm && feed.FeedType_Code != FeedTypes.Bower,
                },
                new StyledTableRow(
                    new SimpleHtml.B("Bulk Import Drop Path"),
                    feed.DropPath_Text ?? "disabled"
                )
                {
                    Visible = feed.FeedType_Code != FeedTypes.Bower && feed.FeedType_Code != FeedTypes.Maven
                },
                new StyledTableRow(
                    new SimpleHtml.B("Cache Packages"),
                    new StyledTableCell(
                        new SimpleHtml.Span(
                            new StatusImg { Status = StatusType.Success },
                            new LiteralControl(" cached on download "),
                            new ModalHyperLink
                            {
                                CssClass = "inline-button",
                                Text = "[clear]",
                                NavigateUrl = ClearFeedCachePage.BuildUrl(feed.Feed_Id),
                                ModalHeight = 275,
                                ModalWidth = 400,
                                Resizable = false
                            }
                        )
                        {
                            // The cached-on-download span, with its clear-cache modal link,
                            // appears only when Cache_Connectors_Indicator equals YN.Yes.
                            Visible = feed.Cache_Connectors_Indicator.Equals(YN.Yes)
                        },
                        new SimpleHtml.Span(new StatusImg { Status = StatusType.NotApplicable })
                    )
                )
                {
                    Visible = feed.FeedType_Code != FeedTypes.Bower
                },
                new StyledTableRow(
                    new SimpleHtml.B("Active"),
                    new StatusImg { Status = feed.Active_Indicator == "Y" ? StatusType.Success : StatusType.Error }
                ),
                new StyledTableRow(
                    new SimpleHtml.B("Type"),
                    type
                ),
                new StyledTableRow(
                    new SimpleHtml.B("Cleanup"),
                   cleanupStatusControl
                )
                {
                    Visible = feed.FeedType_Code != FeedTypes.Npm && feed.FeedType_Code != FeedTypes.Bower
                },
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new OpenModalButtonLink()
                            {
                                InnerText = "Edit Properties",
                                Href = CreateOrEditFeedPage.BuildUrl(feedId: feed.Feed_Id)
                            },
                            new OpenModalButtonLink
                            {
                                InnerText = "Delete Feed",
                                Href = DeleteFeedPage.BuildUrl(feed.Feed_Id),
                                ModalHeight = 275,
                                ModalWidth = 400,
                                Resizable = false
                            }
                        )
                    )
                    {
                        ColumnSpan = 2
                    }
                )
            );

            // Heading and properties table share one wrapper div with the fixed ID
            // "feed-properties".
            var div = new SimpleHtml.Div(
                new PageHeading
                {
                    Title = this.Title,
                    Description = "Feeds provide access to packages on this server and on other servers using Connectors."
                },
                pm
            )
            {
                ID = "feed-properties"
            };

            this.MainContent.Add(div);
        }
        /// <summary>
        /// Lists NuGet-style connectors for the feed, one row each with name, link, filter, and
        /// edit and delete icons, followed by an Add Connector row.
        /// </summary>
        private void CreateConnectorControls(Feeds feed)
        {
            var connectors = StoredProcs.NuGetConnectors_GetConnectors(feed.Feed_Id).Execute();

            // Four header columns; the last one, which holds the icons, is set to width 70.
            var connectorTable = new StyledTable { ID = "tblConnectors" }
                .AddHeaderRow()
                    .AddHeaderCell("Name")
                    .AddHeaderCell("Url")
                    .AddHeaderCell("Filter")
                    .AddHeaderCell()
                .EditLastCell(c => c.Width = 70);
            // The filter cell is built from Filter_Csv. Blank entries and "*" are dropped, the
            // rest are HTML-encoded and joined with <br/>, and "*" is passed to CoalesceStr as the
            // fallback. For example, "Foo,*, ,Bar" gives "Foo<br/>Bar", while null or "*" leaves
            // nothing to join. The delete link carries only the connector id.
            connectorTable.Rows.AddRange(
                connectors.Select(
                    connector =>
                        new StyledTableRow(
                            new StyledTableCell(connector.Connector_Name),
                            new StyledTableCell(new SimpleHtml.A() { Href = connector.Connector_Url, InnerText = connector.Connector_Url, Target = "_blank" }),
                            new StyledTableCell(
                                PrivobexLib.Util.CoalesceStr(string.Join("<br/>", (connector.Filter_Csv ?? string.Empty).Split(',')
                                .Where(f => !string.IsNullOrWhiteSpace(f) && f != "*")
                                .Select(f => HttpUtility.HtmlEncode(f))), "*")
                            ),
                            new StyledTableCell(
                                new ModalHyperLink
                                {
                                    CssClass = "small-edit-button",
                                    NavigateUrl = CreateOrEditNuGetConnectorPage.BuildUrl(connector.Feed_Id, connector.Connector_Id),
                                    UpdateOnClose = connectorTable,
                                    RefreshOnClose = false,
                                    ModalHeight = 600,
                                    ModalWidth = 750,
                                },
                                new ActionHyperLink
                                {
                                    CssClass = "small-delete-button",
                                    ConfirmationMessage = "Are you sure you want to delete the " + connector.Connector_Name + " Connector? \n\n This cannot be undone.",
                                    ActionHandler = ActionHandlerDirective.Create(DeleteConnector, connector.Connector_Id),
                                    UpdateOnClose = connectorTable
                                }
                            )
                        )
                ).ToArray()
            );

            // The add row spans all four columns; its modal creates a connector for this feed,
            // with UpdateOnClose pointing at the same table as the row links.
            connectorTable.AddRow().AddCell(
                new ActionButtonContainer(
                    new OpenModalButtonLink()
                    {
                        InnerText = "Add Connector",
                        Href = CreateOrEditNuGetConnectorPage.BuildUrl(feed.Feed_Id),
                        UpdateOnClose = connectorTable,
                        ModalHeight = 600,
                        ModalWidth = 750
                    }
                )
            )
            .EditLastCell(c => c.ColumnSpan = 4);

            // Appended right after the properties panel for the feed types that reach this branch.
            this.MainContent.Add(
                new PageHeading
                {
                    Title = "Connectors",
                    Description = "Connectors allow searches against this feed to return packages from other feeds.",
                    HeadingTag = PageHeading.HtmlHeading.H2
                },
                connectorTable
            );
        }
        /// <summary>
        /// Lists npm connectors, each identified by feed id and registry URL rather than a numeric
        /// id, with a spinner while that connector is being indexed.
        /// </summary>
        private void CreateNpmConnectorControls(Feeds feed, IEnumerable<NpmFeedConnectors_Extended> connectors)
        {
            var connectorTable = new StyledTable(new StyledTableHeaderRow("Url", "Filter", new StyledTableHeaderCell())) { ID = "tblNpmConnectors" };

            foreach (var connector in connectors)
            {
                // Unlike the NuGet table, entries are trimmed and "*" is kept. A null Filter_Csv
                // is replaced through CoalesceStr with "*", and "a, b" shows as "a<br/>b" after
                // encoding.
                var filter = (PrivobexLib.Util.CoalesceStr(connector.Filter_Csv, "*").Split(',')).Select(f => f.Trim()).Where(f => !string.IsNullOrEmpty(f));

                // Asks the service by message for the connector's indexing status; the spinner
                // shows only when a status came back with a null EndTime. Any exception is
                // swallowed, which leaves status null, hides the spinner, and lets the page still
                // render.
                GenericStatus status = null;
                try { status = (GenericStatus)this.WUtil.Service.Messenger.SendMessageWithResponse(new GetIndexingStatusMessage(connector.NpmConnector_Id)); }
                catch { }

                connectorTable.Rows.Add(
                    new StyledTableRow(
                        new SimpleHtml.A(connector.Registry_Url) { Href = connector.Registry_Url },
                        string.Join("<br/>", filter.Select(f => HttpUtility.HtmlEncode(f))),
                        new ActionButtonContainer(
                            new Image
                            {
                                ImageUrl = "/Resources/Images/Icons/status-loading.gif",
                                AlternateText = "",
                                ToolTip = "This connector is currently being indexed.",
                                Visible = status != null && status.EndTime == null,
                                Width = 16,
                                Height = 16
                            },
                            new ModalHyperLink
                            {
                                CssClass = "small-edit-button",
                                NavigateUrl = CreateOrEditNpmConnectorPage.BuildUrl(connector.Feed_Id, connector.Registry_Url),
                                UpdateOnClose = connectorTable,
                                RefreshOnClose = false,
                                ModalHeight = 600,
                                ModalWidth = 750
                            },
                            new ActionHyperLink
                            {
                                CssClass = "small-delete-button",
                                ConfirmationMessage = "Are you sure you want to delete the " + connector.Registry_Url + " Connector? This cannot be undone.",
                                ActionHandler = ActionHandlerDirective.Create(DeleteNpmConnector, connector.Feed_Id, connector.Registry_Url),
                                UpdateOnClose = connectorTable
                            }
                        )
                    )
                );
            }

            // When there were no connectors, Rows holds only the header row here, so a placeholder
            // row spanning all three columns is added.
            if (connectorTable.Rows.Count == 1)
            {
                connectorTable.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no connectors on this feed.") { ColumnSpan = 3 }
                    )
                );
            }

            // The add row uses this.FeedId, the id the feed was loaded with, and spans all three
            // columns.
            connectorTable.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new OpenModalButtonLink()
                            {
                                InnerText = "Add Connector",
                                Href = CreateOrEditNpmConnectorPage.BuildUrl(FeedId),
                                UpdateOnClose = connectorTable,
                                RefreshOnClose = false,
                                ModalHeight = 600,
                                ModalWidth = 750
                            }
                        )
                    )
                    {
                        ColumnSpan = 3
                    }
                )
            );

            this.MainContent.Add(
                new PageHeading
                {
                    Title = "Connectors",
                    Description = "Connectors allow searches against this feed to return packages from other registries.",
                    HeadingTag = PageHeading.HtmlHeading.H2
                },
                connectorTable
            );
        }
        /// <summary>
        /// Same layout as the npm table but without the indexing spinner; Bower connectors are
        /// identified by feed id and Sequence_Number for both edit and delete.
        /// </summary>
        private void CreateBowerConnectorControls(Feeds feed, IEnumerable<BowerConnectors> connectors)
        {
            var connectorTable = new StyledTable(
                new StyledTableHeaderRow("Url", "Filter", new StyledTableHeaderCell())
            )
            { ID = "tblBowerConnectors" };

            foreach (var connector in connectors)
            {
                // Same trimming and "*" fallback as the npm filter.
                var filter = (PrivobexLib.Util.CoalesceStr(connector.Filter_Csv, "*").Split(',')).Select(f => f.Trim()).Where(f => !string.IsNullOrEmpty(f));
                connectorTable.Rows.Add(
                    new StyledTableRow(
                        new SimpleHtml.A(connector.Registry_Url) { Href = connector.Registry_Url },
                        string.Join("<br/>", filter.Select(f => HttpUtility.HtmlEncode(f))),
                        new ActionButtonContainer(
                            new ModalHyperLink
                            {
                                CssClass = "small-edit-button",
                                NavigateUrl = CreateOrEditBowerConnectorPage.BuildUrl(connector.Feed_Id, connector.Sequence_Number),
                                UpdateOnClose = connectorTable,
                                RefreshOnClose = false,
                                ModalHeight = 600,
                                ModalWidth = 750
                            },
                            new ActionHyperLink
                            {
                                CssClass = "small-delete-button",
                                ConfirmationMessage = "Are you sure you want to delete the " + connector.Registry_Url + " Connector? This cannot be undone.",
                                ActionHandler = ActionHandlerDirective.Create(DeleteBowerConnector, connector.Feed_Id, connector.Sequence_Number),
                                UpdateOnClose = connectorTable
                            }
                        )
                    )
                );
            }

            // A header-only table means no connectors, so the placeholder row is added.
            if (connectorTable.Rows.Count == 1)
            {
                connectorTable.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no connectors on this feed.") { ColumnSpan = 3 }
                    )
                );
            }

            connectorTable.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new OpenModalButtonLink()
                            {
                                InnerText = "Add Connector",
                                Href = CreateOrEditBowerConnectorPage.BuildUrl(FeedId),
                                UpdateOnClose = connectorTable,
                                RefreshOnClose = false,
                                ModalHeight = 600,
                                ModalWidth = 750
                            }
                        )
                    )
                    {
                        ColumnSpan = 3
                    }
                )
            );

            this.MainContent.Add(
                new PageHeading
                {
                    Title = "Connectors",
                    Description = "Connectors allow searches against this feed to return packages from other registries.",
                    HeadingTag = PageHeading.HtmlHeading.H2
                },
                connectorTable
            );
        }
        /// <summary>
        /// Maven connector table; rows are keyed by feed id and MavenConnector_Id. The spinner
        /// shows whenever IndexingStatus_Percent has a value, read from the row itself with no
        /// message round trip.
        /// </summary>
        private void CreateMavenConnectorControls(MavenFeeds_Extended feed, IEnumerable<MavenFeedConnectors_Extended> connectors)
        {
            var connectorTable = new StyledTable(new StyledTableHeaderRow("Url", "Filter", new StyledTableHeaderCell())) { ID = "tblMavenConnectors" };

            foreach (var connector in connectors)
            {
                // Filter text is built the same way as for npm and Bower connectors.
                var filter = (PrivobexLib.Util.CoalesceStr(connector.Filter_Csv, "*").Split(',')).Select(f => f.Trim()).Where(f => !string.IsNullOrEmpty(f));

                connectorTable.Rows.Add(
                    new StyledTableRow(
                        new SimpleHtml.A(connector.Repository_Url) { Href = connector.Repository_Url },
                        string.Join("<br/>", filter.Select(f => HttpUtility.HtmlEncode(f))),
                        new ActionButtonContainer(
                            new Image
                            {
                                ImageUrl = "/Resources/Images/Icons/status-loading.gif",
                                AlternateText = "",
                                ToolTip = "This connector is currently being indexed.",
                                Visible = connector.IndexingStatus_Percent != null,
                                Width = 16,
                                Height = 16
                            },
                            new ModalHyperLink
                            {
                                CssClass = "small-edit-button",
                                NavigateUrl = CreateOrEditMavenConnectorPage.BuildUrl(connector.Feed_Id, connector.MavenConnector_Id),
                                UpdateOnClose = connectorTable,
                                RefreshOnClose = false,
                                ModalHeight = 600,
                                ModalWidth = 750
                            },
                            new ActionHyperLink
                            {
                                CssClass = "small-delete-button",
                                ConfirmationMessage = "Are you sure you want to delete the " + connector.Repository_Url + " Connector? This cannot be undone.",
                                ActionHandler = ActionHandlerDirective.Create(DeleteMavenConnector, connector.Feed_Id, connector.MavenConnector_Id),
                                UpdateOnClose = connectorTable
                            }
                        )
                    )
                );
            }

            // Only the header row means no connectors, so the placeholder row is added.
            if (connectorTable.Rows.Count == 1)
            {
                connectorTable.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no connectors on this feed.") { ColumnSpan = 3 }
                    )
                );
            }

            connectorTable.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new OpenModalButtonLink()
                            {
                                InnerText = "Add Connector",
                                Href = CreateOrEditMavenConnectorPage.BuildUrl(FeedId),
                                UpdateOnClose = connectorTable,
                                RefreshOnClose = false,
                                ModalHeight = 600,
                                ModalWidth = 750
                            }
                        )
                    )
                    {
                        ColumnSpan = 3
                    }
                )
            );

            this.MainContent.Add(
                new PageHeading
                {
                    Title = "Connectors",
                    Description = "Connectors allow searches against this feed to return packages from other repositories.",
                    HeadingTag = PageHeading.HtmlHeading.H2
                },
                connectorTable
            );
        }
        /// <summary>
        /// Lists the feed's adapters with a delete link each, then an Add Adapter row, all inside
        /// one Div.
        /// </summary>
        private void CreateFeedAdaptersControls(Feeds feed)
        {
            var adaptersTable = new StyledTable { ID = "adapters" }
                .AddHeaderRow()
                    .AddHeaderCell("Name")
                    .AddHeaderCell("Type")
                    .AddHeaderCell();

            var adapters = StoredProcs.FeedAdapters_GetFeedAdapters(feed.Feed_Id).Execute();
            // Each adapter row shows its name and type code; its delete link passes the pair of
            // feed id and FeedAdapter_Sequence to DeleteFeedAdapter.
            foreach (var adapter in adapters)
                adaptersTable.AddRow()
                             .AddCell(new LiteralControl(adapter.FeedAdapter_Name))
                             .AddCell(adapter.FeedAdapterType_Code)
                             .AddCell(
                                 new ActionButtonLink
                                 {
                                     Text = "Delete",
                                     ConfirmationMessage = "Are you sure you want to delete the " + adapter.FeedAdapter_Name + " Feed Adapter? \n\n This cannot be undone.",
                                     ActionHandler = ActionHandlerDirective.Create(DeleteFeedAdapter, adapter.Feed_Id, adapter.FeedAdapter_Sequence),
                                     UpdateOnClose = adaptersTable
                                 }
                             );

            // The add row spans the three header columns and opens the adapter creation modal at
            // height 350.
            adaptersTable.AddRow()
                         .AddCell(
                             new ActionButtonContainer(
                                 new OpenModalButtonLink()
                                 {
                                     InnerText = "Add Adapter",
                                     Href = CreateAdapterPage.BuildUrl(feed.Feed_Id),
                                     UpdateOnClose = adaptersTable,
                                     ModalHeight = 350
                                 }
                             )
                         )
                         .EditLastCell(c => c.ColumnSpan = 3);

            // Spacing paragraph, heading and table are grouped in one Div, so its Visible setting
            // shows or hides the whole adapters section.
            this.MainContent.Add(
                new Div

                {
                    Visible = adaptersTable.Rows.Count > 0 ||
                        ExtensionsManager.GetComponentsByBaseClass<ODataAdapterBase>().Any() ||
                        ExtensionsManager.GetComponentsByBaseClass<PackageAdapterBase>().Any(),

                    Controls =
                    {
                        new P(), //Spacing
                        new PageHeading
                        {
                            Title = "Adapters",
                            Description = "Adapters allow certain aspects of the feed to be modified through extensions.",
                            HeadingTag = PageHeading.HtmlHeading.H2
                        },
                        adaptersTable
                    }
                }
            );
        }
        /// <summary>
        /// Shows the feed's allowed license URLs, one per row, with a button to edit them.
        /// </summary>
        private void CreateLicenseUrlsControls(Feeds feed)
        {
            var tblAllowed = new StyledTable { ID = " tblAllowedLicenseUrls" }.AddHeaderRow().AddHeaderCell("Allowed Urls");
            // Each stored LicenseUrl_Text becomes a link that opens in a new window.
            foreach (var allowed in StoredProcs.Feeds_GetLicenseUrls(feed.Feed_Id).Execute().Select(lu => lu.LicenseUrl_Text))
                tblAllowed.AddRow().AddCell(
                    new LiteralControl(" "),
                    new SimpleHtml.A(allowed) { Href = allowed, Target = "_blank" }
                );

            // Only the header row means no URLs are stored, which the table shows as allowing any
            // URL.
            if (tblAllowed.Rows.Count == 1)
                tblAllowed.AddRow().AddCell(new LiteralControl(" <em>allow any url</em>"));

            // The edit button's cell gets extra left padding: 20px, against 10px on the other
            // sides.
            tblAllowed.AddRow().AddCell(
                new ActionButtonContainer(
                    new OpenModalButtonLink()
                    {
                        InnerText = "Edit License Filters",
                        Href = EditLicenseUrlsPage.BuildUrl(feed.Feed_Id),
                        UpdateOnClose = tblAllowed
                    }
                )
            ).EditLastCell(c => c.Style[HtmlTextWriterStyle.Padding] = "10px 10px 10px 20px");

            this.MainContent.Add(
                new PageHeading
                {
                    Title = "License Filters",
                    Description = "Packages that do not conform to the feed's license requirements will not be returned from connectors or downloaded from the local feed.",
                    HeadingTag = PageHeading.HtmlHeading.H2
                },
                tblAllowed
            );
        }

        /// <summary>
        /// Shows the sync settings and state for a feed that has sync settings, with a Sync Now
        /// button that posts back to this page.
        /// </summary>
        private void CreateSyncControls(Feeds feed, NuGetSyncFeeds syncInfo)
        {
            // When the feed was never synced, falls back to now minus the sync frequency; with a
            // 60-minute frequency, that is one hour before now. This value feeds only the Next
            // Sync row.
            var lastSyncDate = syncInfo.Last_Sync_Date ?? DateTime.UtcNow.AddMinutes(-syncInfo.Sync_Frequency_Minutes);

            // A sync in progress hides Last Sync, Next Sync and Sync Now, and shows the status row
            // with its link instead.
            var isSyncing = feed.FeedStatus_Code == FeedStatusTypes.SyncInProgress;

            // Sync Now shows only when no sync is running and both the sync settings and the feed
            // are active; the indicator strings are converted through YNIndicator to bool.
            var syncNowButton = new PostBackButtonLink
            {
                InnerText = "Sync Now",
                Visible = !isSyncing && (bool)(YNIndicator)syncInfo.Active_Indicator && (bool)(YNIndicator)feed.Active_Indicator
            };
            // On postback, the handler clears the stored last sync date, messages the service to
            // run the sync executer, and then redirects to the sync status page.
            syncNowButton.Click += (s, e) =>
            {
                StoredProcs.Feeds_SetLastSyncDate(feed.Feed_Id, null).Execute();
                // attempt to initiate immediately
                this.WUtil.Service.Messenger.SendMessage(new RunExecuterMessage("MyGetSyncExecuter"));

                this.RedirectAndCompleteRequest(SyncStatusPage.BuildUrl(feed.Feed_Id));
            };

            // The MyGet Feed row shows the first non-null of Sync_Url, RemoteFeed_Name and the
            // local feed name.
            var pm = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Sync Settings")
                    {
                        ColumnSpan = 2
                    }
                ),
                new StyledTableRow(
                    new SimpleHtml.B("MyGet Feed"),
                    syncInfo.Sync_Url ?? syncInfo.RemoteFeed_Name ?? feed.Feed_Name
                ),
                new StyledTableRow(
                    new SimpleHtml.B("Sync Frequency"),
                    "Every " + syncInfo.Sync_Frequency_Minutes + " min"
                ),
                new StyledTableRow(
                    new SimpleHtml.B("Last Sync"),
                    (syncInfo.Last_Sync_Date != null ? syncInfo.Last_Sync_Date.Value.ToLocalTime().ToString() : "never")
                )
                {
                    Visible = !isSyncing
                },
                new StyledTableRow(
                    new SimpleHtml.B("Next Sync"),
                    (!(bool)(YNIndicator)syncInfo.Active_Indicator ? "disabled" : lastSyncDate.AddMinutes(5).ToLocalTime().ToString())
                )
                {
                    // Next Sync reads "disabled" when the sync settings are inactive; otherwise it
                    // shows lastSyncDate plus five minutes in local time.
                    Visible = !isSyncing
                },
                new StyledTableRow(
                    new SimpleHtml.B("Sync Status"),
                    new StyledTableCell(
                        new StatusImg
                        {
                            Status = StatusType.Loading
                        },
                        " In Progress ",
                        new SimpleHtml.A("[view status]") { Href = SyncStatusPage.BuildUrl(feed.Feed_Id) }
                    )
                )
                {
                    Visible = isSyncing
                },
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new OpenModalButtonLink()
                            {
                                InnerText = "Change Sync Settings",
                                Href = UpdateFeedSyncSettingsPage.BuildUrl(feed.Feed_Id)
                            },
                            syncNowButton
                        )
                    )
                    {
                        ColumnSpan = 2
                    }
                )
            );

            this.MainContent.Add(
                new PageHeading
                {
                    Title = "Feed Sync",
                    Description = "This feed will automatically synchronize packages with a MyGet feed.",
                    HeadingTag = PageHeading.HtmlHeading.H2
                },
                pm
            );
        }
        /// <summary>
        /// Summarizes the Maven repository index: the last update with its run time, the next run
        /// window, and a status chosen from the index indicators.
        /// </summary>
        private void CreateMavenIndexingControls(MavenFeeds_Extended feed)
        {
            var lastUpdate = "never";
            if (feed.LastIndexUpdate_Date != null)
            {
                // Last update in local time, plus the run time from
                // LastIndexUpdateDuration_Seconds formatted as a TimeSpan; for example, 125
                // seconds gives "00:02:05".
                lastUpdate = feed.LastIndexUpdate_Date.Value.ToLocalTime().ToString();
                lastUpdate += ", run time: " + (new TimeSpan(0, 0, feed.LastIndexUpdateDuration_Seconds.Value)).ToString();
            }

            var nextUpdate = "never";
            if ((bool)(YNIndicator)feed.IndexUpdateEnabled_Indicator)
            {
                // The next run day is the local date of the last update, or today when there was
                // none, plus IndexUpdateFrequency_Days; the window hours are then added to that
                // day's midnight.
                var today = (feed.LastIndexUpdate_Date ?? DateTime.UtcNow).ToLocalTime().Date;
                today = today.AddDays(feed.IndexUpdateFrequency_Days.Value);
                DateTime start, end;
                start = today.AddHours(feed.IndexUpdateWindowStart_Hours.Value);
                end = today.AddHours(feed.IndexUpdateWindowEnd_Hours.Value);

                // Equal start and end hours mean no window. For example, with frequency 7 and
                // hours 2 and 6 after an update on day D, the text names day D+7 between the 02:00
                // and 06:00 times in short format; with hours 0 and 0 it reads "any time of day".
                if (start == end)
                    nextUpdate = today.ToShortDateString() + ", any time of day";
                else
                    nextUpdate = string.Format("{0}, between {1} and {2}", today.ToShortDateString(), start.ToShortTimeString(), end.ToShortTimeString());
            }

            var status = StatusType.NotApplicable;
            Control statusControl;
            // Status is chosen in this order: disabled gives NotApplicable; enabled with a percent
            // gives Loading, shown for example as "In Progress (42%)"; enabled with no last update
            // gives Pending; anything else gives Success.
            if ((bool)(YNIndicator)feed.IndexUpdateEnabled_Indicator)
            {
                if (feed.IndexUpdateStatus_Percent != null)
                {
                    status = StatusType.Loading;
                    statusControl = new LiteralControl(string.Format("In Progress ({0}%)", feed.IndexUpdateStatus_Percent));
                }
                else if (feed.LastIndexUpdate_Date == null)
                {
                    status = StatusType.Pending;
                    statusControl = new LiteralControl("Index Not Created");
                }
                else
                {
                    status = StatusType.Success;
                    statusControl = new LiteralControl("Index Available");
                }
            }
            else
            {
                status = StatusType.NotApplicable;
                statusControl = new LiteralControl("Disabled");
            }

            var pm = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Maven Repository Index")
                    {
                        ColumnSpan = 2
                    }
                ),
                new StyledTableRow(
                    new SimpleHtml.B("Last Updated"),
                    lastUpdate
                ),
                new StyledTableRow(
                    new SimpleHtml.B("Next Run Time"),
                    nextUpdate
                ),
                new StyledTableRow(
                    new SimpleHtml.B("Status"),
                    new StyledTableCell(
                        new StatusImg { Status = status },
                        " ",
                        statusControl
                    )
                ),
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new OpenModalButtonLink()
                            {
                                InnerText = "Configure Indexing",
                                Href = UpdateMavenIndexingModePage.BuildUrl(feed.Feed_Id)
                            }
                        )
                    )
                    {
                        ColumnSpan = 2
                    }
                )
            );

            this.MainContent.Add(
                new PageHeading
                {
                    Title = "Repository Index",
                    Description = "A Maven repository index allows clients to search for artifacts in this feed. If there are any connectors to the central repository, the index can take a long time to build.",
                    HeadingTag = PageHeading.HtmlHeading.H2
                },
                pm
            );
        }

        /// <summary>
        /// Returns the on-disk folder for the feed's packages. npm and Maven feeds use their
        /// library root plus "F" and the id, NuGet, Chocolatey and ProGetDeploy feeds read their
        /// NuGet feed row, and any other type gets an empty string.
        /// </summary>
        private static string GetFeedDiskPath(Feeds feed)
        {
            if (feed.FeedType_Code == FeedTypes.Npm)
            {
                return Path.Combine(ProGetConfig.NpmPackagesLibrary, "F" + feed.Feed_Id);
            }
            else if (feed.FeedType_Code == FeedTypes.Maven)
            {
                return Path.Combine(ProGetConfig.MavenArtifactLibrary, "F" + feed.Feed_Id);
            }
            else if (feed.FeedType_Code == FeedTypes.NuGet || feed.FeedType_Code == FeedTypes.Chocolatey || feed.FeedType_Code == FeedTypes.ProGetDeploy)
            {
                // An override path wins. Without one, legacy feeds use PackagesRootPath plus the
                // feed name, and others use PackagesRootPath/.nugetv2/F plus the id, so feed 12
                // maps to .nugetv2/F12 under the root. First() needs at least one
                // NuGetFeeds_Extended row.
                var nugetFeed = StoredProcs.Feeds_GetNuGetFeed(feed.Feed_Id).Execute().NuGetFeeds_Extended.First();
                if (string.IsNullOrEmpty(nugetFeed.FeedPathOverride_Text))
                {
                    if ((bool)(YNIndicator)nugetFeed.Legacy_Indicator)
                        return Path.Combine(ProGetConfig.PackagesRootPath, feed.Feed_Name);
                    else
                        return Path.Combine(ProGetConfig.PackagesRootPath, ".nugetv2", "F" + feed.Feed_Id);
                }
                else
                {
                    return nugetFeed.FeedPathOverride_Text;
                }
            }

            // Bower and any unlisted type reach this line; the Disk Path row is hidden for Bower
            // anyway.
            return string.Empty;
        }

        /// <summary>
        /// Delete handlers are called through the ActionHandlerDirective links built above, with
        /// arguments bound when each row was rendered. Each checks the current user's authorization
        /// for the given feed and throws SecurityException before touching data. This one requires
        /// Admin_ManageFeeds, while the connector deletes require Admin_ManageConnectors.
        /// </summary>
        [AjaxMethod]
        private static void DeleteFeedAdapter(int feedId, int seq)
        {
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageFeeds, feedId)) throw new SecurityException();
            StoredProcs.FeedAdapters_DeleteFeedAdapter(feedId, seq).Execute();
        }

        [AjaxMethod]
        private static void DeleteConnector(int connectorId)
        {
            // The connector is loaded first only to learn its feed for the authorization check,
            // since the delete link carries just the connector id.
            var info = StoredProcs.NuGetConnectors_GetConnector(connectorId).Execute();
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageConnectors, info.Feed_Id)) throw new SecurityException();
            StoredProcs.NuGetConnectors_DeleteConnector(connectorId).Execute();
            // Calls PackageContext.Invalidate after the delete; the npm, Bower and Maven connector
            // deletes do not.
            PackageContext.Invalidate();
        }

        [AjaxMethod]
        private static void DeleteNpmConnector(int feedId, string registryUrl)
        {
            // The feed id passed in is both the scope of the authorization check and half of the
            // key, with the registry URL, for the delete.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageConnectors, feedId)) throw new SecurityException();
            StoredProcs.NpmConnectors_DeleteConnector(feedId, registryUrl).Execute();
        }

        [AjaxMethod]
        private static void DeleteBowerConnector(int feedId, int sequenceNumber)
        {
            // Authorization uses the passed feed id; the connector is then removed by feed id and
            // sequence number.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageConnectors, feedId)) throw new SecurityException();
            StoredProcs.BowerConnectors_DeleteConnector(feedId, sequenceNumber).Execute();
        }

        [AjaxMethod]
        private static void DeleteMavenConnector(int feedId, int mavenConnectorId)
        {
            // Authorization uses the passed feed id; the connector is then removed by feed id and
            // MavenConnector_Id.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageConnectors, feedId)) throw new SecurityException();
            StoredProcs.MavenConnectors_DeleteConnector(feedId, mavenConnectorId).Execute();
        }
    }
}
