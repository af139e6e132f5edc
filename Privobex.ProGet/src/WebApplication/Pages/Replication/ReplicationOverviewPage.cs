/*
 * Builds the replication overview page, which lists each configured feed replication as a group of
 * table rows, one row per replicated feed. Each group shows its feed link, last-run status,
 * direction, mode, and edit/run actions. The page loads replications, replication clients and
 * feeds once, then draws status from execution history for outgoing replications and from client
 * connection records for incoming ones. The local functions inside the loop capture the current
 * replication, its configuration, the client list and the one-day stale threshold. The page shows
 * one of three layouts: a migration prompt, an introduction, or the replication table. A nested
 * modal page explains incoming replication.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Replication;

/// <summary>
/// Reached at /replication, and only by users allowed to configure replication; the static AJAX
/// handler below carries the same permission check.
/// </summary>
[CanonicalUrl("/replication")]
[PageTitle("Replication Overview")]
[SecuredTaskRequired(ProGetSecuredTask.ConfigureReplication)]
internal sealed class ReplicationOverviewPage : ProGetSimplePage
{
    /// <summary>
    /// Used for the breadcrumb and the overview tab, so both always point back at this page's
    /// canonical URL.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ReplicationOverviewPage>();

    protected override void CreateChildControls()
    {
        // Declared before the loop so the nested local functions can capture it; it must be
        // assigned before the first call to getForFeedIdIndex, which happens inside the loop.
        DateTime staleTime;
        // Every entry becomes at least one table row; the count also decides which of the three
        // page layouts is visible.
        var list = DB.FeedReplications_GetReplications();

        // Loaded once and shared by every incoming replication row and by the stale-client
        // warning, so the page makes one client query rather than one per feed.
        IList<ReplicationClients> replicationClients = DB.ReplicationClients_GetClients();
        // True when some feed still has non-empty replication XML stored on the feed record;
        // together with an empty replication list this shows the migration prompt.
        var hasFeeds = DB.Feeds_GetFeeds(false)
            .Where(feed => !string.IsNullOrEmpty(feed.ReplicationConfiguration_Xml))
            .Any();
        
        // Five columns; the last is an unlabeled action column whose cell spans every row of a
        // replication group.
        var table = new AhTable(
            new AhTableHeaderRow("Feed", "Last Replication", "Communication", "Mode", ""),
            []
        );

        // A client whose last connection is more than 24 hours before page render counts as stale,
        // both in the row colours and in the warning box.
        staleTime = DateTime.UtcNow.Subtract(TimeSpan.FromDays(1));
        foreach (var row in list)
        {
            // A null parsed configuration alongside non-null stored configuration text means the
            // stored value could not be turned into a usable configuration, so only an error row
            // with an edit link is shown.
            var config = row.Configuration;
            if (config == null && row.FeedReplication_Configuration != null)
            {
                table.AddRow(
                    new AhTableRow(
                        new InfoBlock("Invalid configuration") { BlockType = InfoBlockType.Error, Title = "Invalid configuration type found" },
                        "-",
                        "-",
                        "-",
                        new A(ReplicationWizardPage.BuildUrl(row.FeedReplication_Id), "edit").ToModalLink()
                    )
                );
                continue;
            }

            // Invalid configurations also get an error row; the validation message becomes the
            // tooltip so the user can see what to fix in the wizard.
            var validation = config.Validate();
            if (!validation.IsValid)
            {
                table.AddRow(
                    new AhTableRow(
                        new InfoBlock("Invalid configuration") { BlockType = InfoBlockType.Error, Title = row.Configuration.Validate().Message },
                        "-",
                        "-",
                        "-",
                        new A(ReplicationWizardPage.BuildUrl(row.FeedReplication_Id), "edit").ToModalLink()
                    )
                );
                continue;
            }
            
            // Direction, mode and action cells span all feeds of the replication; for example,
            // three feed ids give rowspan "3", so the two follow-up rows carry only feed and
            // status cells.
            var rowspanForThis = Math.Max(row.Configuration.FeedIds.Length, 1);
            var rowspanText = rowspanForThis.ToString();

            // The first feed's cells share a row with the spanning cells, so index 0 is built here
            // and the loop below handles indexes 1 and up.
            var (thisFeedContent, thisFeedStatus) = getForFeedIdIndex(0);
            

            var mode = config.GetMode();
            // Any mode outside the three named cases is labelled Custom.
            var modeText = mode switch
            {
                ReplicationMode.MirrorContent => "Mirror Content",
                ReplicationMode.PullContent => "Pull Content from Other Instance",
                ReplicationMode.PushContent => "Push Content to Other Instance",
                _ => "Custom"
            };

            // Only outgoing replications can be started from this instance; any other direction
            // opens the explainer modal instead.
            var runUrl = config.Direction switch
            {
                ReplicationDirection.Outgoing => ManuallyRunReplicationPage.BuildUrl(row.FeedReplication_Id),
                _ => AboutIncomingReplication.BuildUrl(row.FeedReplication_Id)
            };

            // The run link's visibility follows the validation result; the action-cell class is
            // the hook for the page stylesheet added in AddSideBySideResources.
            var actionCell = new AhTableCell(new ActionButtonContainer(
                new A(ReplicationWizardPage.BuildUrl(row.FeedReplication_Id), "edit").ToModalLink(),
                    new SimplePageControl(
                        " | ",
                        new A(runUrl, "run").ToModalLink()
                    ) { Visible = validation.IsValid }
            )) { Attributes = { ["rowspan"] = rowspanText } };
            actionCell.Classes.Add("replication-action");

            var firstRow = new AhTableRow(
                thisFeedContent,
                thisFeedStatus,
                new AhTableCell(config.Direction) { Attributes = { ["rowspan"] = rowspanText } },
                new AhTableCell(modeText) { Attributes = { ["rowspan"] = rowspanText } },
                actionCell
            );
            table.AddRow(firstRow);

            // Adds one two-cell row per extra feed; these rows sit under the spanning cells of the
            // first row.
            for (var feedIdIndex = 1; feedIdIndex < row.Configuration.FeedIds.Length; feedIdIndex++)
            {
                var (c, s) = getForFeedIdIndex(feedIdIndex);
                // Reusing firstRow leaves it pointing at the last row added, which is the row that
                // receives the bottom border below; with a single feed it stays the first row.
                firstRow = new AhTableRow(c, s);
                table.AddRow(firstRow);
            }

            // add style to the last row
            firstRow.Style = "border-bottom: 1px solid #ccc";

            (object, object) getForFeedIdIndex(int feedIdIndex)
            {
                var thisFeed = new FeedId(config.FeedIds[feedIdIndex]);
                // The arrow shows direction of content flow: two-way for mirror, left for pull,
                // right for push, and a neutral symbol for custom modes.
                var arrow = row.Configuration.GetMode() switch {
                    ReplicationMode.MirrorContent => "↹",
                    ReplicationMode.PullContent => "↤",
                    ReplicationMode.PushContent => "↦",
                    _ => "↭"
                };

                object content;
                object status;

                // Outgoing status comes from execution history; incoming status comes from the
                // connection records of the clients that called in.
                if (config.Direction == ReplicationDirection.Outgoing)
                {
                    // Filters executions by this replication's id and this feed's id and keeps
                    // only the first result, or null when there is none.
                    var lastExec = DB.Executions_GetExecutions(
                        1,
                        null,
                        null,
                        null,
                        null,
                        row.FeedReplication_Id,
                        thisFeed.Id
                    ).FirstOrDefault();
                    // Parsed only for its Host; a RemoteUrl that is not an absolute URI makes this
                    // constructor throw and stops the page render.
                    var remoteUrl = new Uri(config.RemoteUrl);
                    // Remote names are matched to local feeds by position. A missing entry, or a
                    // null array (the lifted comparison then yields false), falls back to the
                    // local feed name; for example, index 2 with two remote names uses the local
                    // name.
                    var remoteFeedName = feedIdIndex < config.RemoteFeedNames?.Length ? config.RemoteFeedNames[feedIdIndex] : thisFeed.Name;
                    var remoteFeed = config.RemoteUrl + "/feeds/" + remoteFeedName;
                    content = new SimplePageControl(
                        new FeedLink(thisFeed), " " + arrow + " ", new A(remoteFeed, remoteFeedName + " (" + remoteUrl.Host + ")") { Target = "_blank" }
                    );
                    
                    // Without an execution, a recorded last-run date means the remote side was
                    // checked but nothing ran yet, and the date is shown with that explanation in
                    // the tooltip.
                    if (lastExec == null)
                    {
                        if (!row.LastRun_Date.HasValue)
                            status = new InfoBlock("Not yet replicated") { BlockType = InfoBlockType.Queued, Solid = false };
                        else
                            status = new InfoBlock(WUtil.FormatUtcDateTime(row.LastRun_Date, DateTimeFormat.Full))
                            {
                                BlockType = InfoBlockType.Queued,
                                Solid = false,
                                Title = "Replication has not yet started, but the remote feed state was checked"
                            };
                    }
                    else
                    {
                        // The date links to the execution's detail page.
                        status = new InfoBlock(new A(ExecutionDetailsPage.BuildUrl(lastExec.Execution_Id), WUtil.FormatUtcDateTime(lastExec.Start_Date, DateTimeFormat.Full)))
                            {
                                // Cases are checked in order: run state P or X means still running
                                // whatever the status code; otherwise S is success, W is warning,
                                // and any other code is error.
                                BlockType = lastExec switch
                                {
                                    { ExecutionRunState_Code: "P" or "X" } => InfoBlockType.Running,
                                    { ExecutionStatus_Code: "S" } => InfoBlockType.Success,
                                    { ExecutionStatus_Code: "W" } => InfoBlockType.Warning,
                                    _ => InfoBlockType.Error
                                },
                                Solid = false
                            };
                    }
                }
                else
                {
                    // Incoming clients are matched to this feed by feed id; none, one, or several
                    // matches produce different layouts.
                    var clientlist = replicationClients.Where(c => c.Feed_Id == config.FeedIds[feedIdIndex]).ToList();
                    if (clientlist.Count == 0)
                    {
                        content = new SimplePageControl(new FeedLink(thisFeed), $" {arrow} {thisFeed}");
                        status = new InfoBlock("Not yet replicated") { BlockType = InfoBlockType.Queued, Solid = false };
                    }
                    else if (clientlist.Count == 1)
                    {
                        (content, status) = GetForClient(clientlist[0]);
                    }
                    else
                    {
                        // With several clients, each non-edge-node client gets its own line, and
                        // all edge nodes are collapsed into one summary line linking to the edge
                        // node overview.
                        var contentControl = new SimplePageControl();
                        var statusControl = new SimplePageControl();
                        foreach (var client in clientlist.Where(c => !c.EdgeNode_Indicator))
                        {
                            var (c, s) = GetForClient(client);
                            contentControl.Controls.Add(new Div(c));
                            statusControl.Controls.Add(new Div(s));
                        }
                        var edgeNodes = clientlist.Where(c => c.EdgeNode_Indicator).ToList();
                        if (edgeNodes.Count > 0)
                        {
                            contentControl.Controls.Add(new Div(new FeedLink(thisFeed), " " + arrow + " ", new A(EdgeNodesOverviewPage.BuildUrl(), $"{edgeNodes.Count} edge nodes")));
                            // The summary is red if any edge node reported an error, and green
                            // otherwise.
                            statusControl.Controls.Add(new Div(new InfoBlock(edgeNodes.Any(n => n.Error_Indicator) ? "Errors reported" : "No errors reported") { BlockType = edgeNodes.Any(n => n.Error_Indicator) ? InfoBlockType.Error : InfoBlockType.Success, Solid = false }));
                        }
                        content = contentControl;
                        status = statusControl;
                    }
                }

                return (content, status);

                (object, object) GetForClient(ReplicationClients client)
                {
                    object content;
                    object status;

                    // An empty or non-absolute log URL becomes null so the status stays plain date
                    // text instead of a broken link.
                    if (string.IsNullOrEmpty(client.ExecutionLog_Url) || !Uri.TryCreate(client.ExecutionLog_Url, UriKind.Absolute, out var executionLogUrl))
                        executionLogUrl = null!;

                    (content, status) = (
                        new SimplePageControl(new FeedLink(thisFeed), $" {arrow} {thisFeed} ({client.Client_Name ?? client.IPAddress_Text})"),
                        WUtil.FormatUtcDateTime(client.LastConnection_Date, DateTimeFormat.Full)
                    );
                    if (executionLogUrl is not null)
                        status = new A(status) { Href = client.ExecutionLog_Url, Target = "_blank" };

                    // Order matters: a stale connection is a warning even if the client also
                    // failed or is still running; then an incomplete run (false, not null) shows
                    // running, then an error flag shows error, else success.
                    status = new InfoBlock(status) {
                        BlockType = client switch {
                            { LastConnection_Date: { } c } when c < staleTime => InfoBlockType.Warning,
                            _ when client.Completed_Indicator == false => InfoBlockType.Running,
                            _ when client.Error_Indicator == true => InfoBlockType.Error,
                            _ => InfoBlockType.Success
                        },
                        Solid = false
                    };

                    return (content, status);
                }
            }
        }

        // Three blocks follow, each shown only under its own condition: the migration prompt
        // (legacy feed XML but no replications), the introduction (neither), and the tabs plus
        // table (at least one replication).
        var mainContent = this.MainContent;
        mainContent.Add(
            new Banner(
                new BannerSection(
                    new Breadcrumb { { "Replication", BuildUrl() } },
                    new H1(this.Title)
                )
            ),
            new ContentContainer(
                new InfoBox(InfoBoxType.Info,
                    new H2("Data Migration Required"),
                    new P("To use replication in ProGet 2022 and later, you'll need to perform a one-time migration that will copy your old configuration data. "),
                    new ActionButtonContainer(
                        new ButtonLink(ReplicationOfTheOldMigrationPage.BuildUrl(), "Migrate Replication").ToModalLink()
                    )
                ) { Visible = hasFeeds && list.Count == 0 },

                new SimplePageControl(
                    new InfoBox(
                        new P(
                            "Replication is only available on ProGet Enterprise Edition. However, you can still configure this instance and run replications in \"dry mode\" if you'd like to play around with the feature. You can also ",
                            new A(PrivobexDotComLinks.EnterpriseTrial("inquire about an enterprise trial").Href, "request an Enterprise Trial license") { Target="_blank" },
                            " if you'd like to fully explore the feature."
                        ) { Visible = !LicensingInformation.IsReplicationInclused },
                        new P(
                            "Replication requires at least two instances of ProGet Enterprise Edition. To learn more about how to configure this feature for the above scenarios and others, see our ",
                            PrivobexDocsLink.FeedReplication("Feed Replication"),
                            " documentation."
                        ),
                        new ActionButtonContainer(
                            new ButtonLink(ReplicationWizardPage.BuildUrl(), "Configure New Replication") { Solid = true }.ToModalLink()
                        )
                    ) { BoxType = LicensingInformation.IsReplicationInclused ? InfoBoxType.Info : InfoBoxType.Warning },
                    new Div(
                        new H2("What is Replication in ProGet?"),
                        new P("ProGet's replication features lets you synchronize packages, containers, and assets stored with other ProGet instances to simplify disaster recovery, edge computing content distribution, or assist federated development teams. "),
                        new Div(
                            new Div(
                                new Img("/resources/images/controls/replication-example-dr.svg", "Disaster Recovery Diagram"),
                                new H3("Disaster Recovery")
                            ),
                            new Div(
                                new Img("/resources/images/controls/replication-example-edge.svg", "Edge Computing Diagram"),
                                new H3("Edge Computing")
                            ),
                            new Div(
                                new Img("/resources/images/controls/replication-example-federated.svg", "Federated Development Diagram"),
                                new H3("Federated Development")
                            )
                        ) { Class = "replication-diagrams" }
                    ) { Class = "border-box" }
                ) { Visible = !hasFeeds && list.Count == 0 },

                new SimplePageControl(
                    new HollowTabs(
                        new Tab(new A(BuildUrl(), "Replication Overview"), true),
                        new Tab(new A(EdgeNodesOverviewPage.BuildUrl(), "Edge Nodes"), false) {
                            // The edge nodes tab is hidden when the licence allows no edge nodes.
                            Visible = LicensingInformation.MaxEdgeNodes > 0
                        },
                        new Tab(new A(SystemReplicationOverviewPage.BuildUrl(), "System Replication Overview"), false)
                    ),

                    new InfoBox(
                        "Replication is only available on ProGet Enterprise Edition. However, you can still configure this instance and run replications in \"dry mode\" if you'd like to play around with the feature. You can also ",
                        new A(PrivobexDotComLinks.EnterpriseTrial("inquire about an enterprise trial").Href, "request an Enterprise Trial license") { Target="_blank" },
                        " if you'd like to fully explore the feature."
                    ) { Visible = !LicensingInformation.IsReplicationInclused, BoxType = InfoBoxType.Warning },

                    new InfoBox(InfoBoxType.Warning,
                        new P(
                            new B("Some replication clients (i.e. other ProGet servers) have not connected to this instance in over a day. "),
                            "This may be expected if those servers have been disabled or changed IP addresses. In that case, you can just clear the stale data."
                        ),
                        new ActionButtonContainer(
                            new ActionButtonLink(ActionHandlerDirective.Create(DeleteStaleClients), "Clear Stale Clients Data") { RefreshOnClose = true }
                        )
                    ) { Visible = replicationClients.Any(c => c.LastConnection_Date < staleTime) },
                    new TitledContainer(
                        new TitledContainerHeading("Configured Replications", new A(ReplicationWizardPage.BuildUrl(null), "add replication").ToModalLink()),
                        table
                    )
                ) { Visible = list.Count > 0 }
            )
        );
    }

    /// <summary>
    /// Called by the "Clear Stale Clients Data" button; the page refreshes after the dialog closes
    /// so the warning and rows reflect the deletions.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ConfigureReplication)]
    private static void DeleteStaleClients()
    {
        // The threshold is recomputed at call time, so it can differ slightly from the one used
        // when the page was drawn.
        var staleTime = DateTime.UtcNow.Subtract(TimeSpan.FromDays(1));
        foreach (var client in DB.ReplicationClients_GetClients())
        {
            // Clients that have never connected have no date and are kept, which matches the
            // warning box, where a null date never counts as stale.
            if (client.LastConnection_Date.HasValue)
            {
                if (client.LastConnection_Date.Value < staleTime)
                {
                    DB.ReplicationClients_DeleteClient(client.ReplicationClient_Id);
                }
            }
        }

    }

    /// <summary>
    /// Loads the page stylesheet, which styles the action cells and the replication diagram layout.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/replication/replicationoverviewpage.cs.css"));
    }

    /// <summary>
    /// Modal opened by the run link of a non-outgoing replication, since those runs start on the
    /// other instance.
    /// </summary>
    [PageTitle("About Incoming Replication")]
    [CanonicalUrl("/replication/about-incoming")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ConfigureReplication)]
    public sealed class AboutIncomingReplication : ProGetSimplePage
    {
        /// <summary>
        /// Bound from the query string and passed on to the export page so the exported state
        /// belongs to this replication.
        /// </summary>
        [QueryStringArgument]
        public int FeedReplicationId { get; set; }
        /// <summary>
        /// Puts the replication id into the query string so the modal receives it as
        /// FeedReplicationId.
        /// </summary>
        public static string BuildUrl(int feedReplicationId) => HttpArgumentProvider.BuildUrl<AboutIncomingReplication>(Arg("FeedReplicationId", feedReplicationId));
        /// <summary>
        /// Shows guidance, a link for adding a simulated incoming connection, an export button and
        /// a close button.
        /// </summary>
        protected override void CreateChildControls() {
            this.MainContent.Add(
                InfoBox.Info(
                    new P("Because this replication configured for incoming communication, you'll need to navigate to the other instances to run a replication. If you're not seeing the other instances that have connected, make check the logs on the other instances."),
                    new P("If you want to test the UI, you can ", new A(AddManualIncomingPage.BuildUrl(), "manually add a connection"), " to simulate this.")
                ),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(ExportReplicationStatePage.BuildUrl(this.FeedReplicationId), "Export State") { Color = ButtonColor.Primary, Solid = true }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
