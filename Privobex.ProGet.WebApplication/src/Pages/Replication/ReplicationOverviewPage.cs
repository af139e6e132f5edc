/*
 * Renders the replication overview page and removes stale replication client records. Loaded
 * replications, client connections and legacy feed settings decide which of three sections is
 * shown: a migration prompt, an introduction for an empty setup, or a table of configured
 * replications. Each replication becomes a group of table rows, one per feed, built by local
 * functions that capture the current replication, the client list and the one-day staleness
 * cutoff. Outgoing replications show the remote feed and the result of an execution looked up for
 * that feed. Incoming replications show the clients that have connected for that feed.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.Licensing;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Replication;

/// <summary>
/// Page listing every feed replication; it needs the ConfigureReplication task, and the same check
/// is repeated on the stale-client Ajax handler.
/// </summary>
[CanonicalUrl("/replication")]
[PageTitle("Replication Overview")]
[SecuredTaskRequired(ProGetSecuredTask.ConfigureReplication)]
internal sealed class ReplicationOverviewPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ReplicationOverviewPage>();

    protected override void CreateChildControls()
    {
        var replications = DB.FeedReplications_GetReplications();
        var replicationClients = DB.ReplicationClients_GetClients();

        // True when any feed still holds legacy replication XML; it only affects which intro box
        // is visible, together with whether any replications exist.
        var needsMigration = DB.Feeds_GetFeeds(syncIndicator: false).Any(feed => !string.IsNullOrEmpty(feed.ReplicationConfiguration_Xml));

        // Five columns; the last unnamed header is for the edit/run links. Rows are appended per
        // replication below, and the table is placed in the page only at the end.
        var table = new AhTable(
            new AhTableHeaderRow("Feed", "Last Replication", "Communication", "Mode", ""),
            []
        );

        // One-day cutoff in UTC, captured by the Client local function to flag clients as stale
        // and reused for the stale-clients warning box, so both use the same threshold.
        var staleTime = DateTime.UtcNow.Subtract(TimeSpan.FromDays(1));

        foreach (var row in replications)
        {
            var config = row.Configuration;
            // A stored configuration that could not be turned into a configuration object gets a
            // single error row with only an edit link, and the rest of the loop is skipped.
            if (config == null && row.FeedReplication_Configuration != null)
            {
                table.AddRow(
                    new AhTableRow(
                        new InfoBlock("Invalid configuration")
                        {
                            BlockType = InfoBlockType.Error,
                            Title = "Invalid configuration type found"
                        },
                        "-",
                        "-",
                        "-",
                        AhControls.ToModalLink(new A(ReplicationWizardPage.BuildUrl(row.FeedReplication_Id), "edit"))
                    )
                );

                continue;
            }

            var valid = config.Validate();
            // A configuration that fails validation also gets a single error row, with the
            // validation message as the tooltip, so FeedRow never runs for it.
            if (!valid.IsValid)
            {
                table.AddRow(
                    new AhTableRow(
                        new InfoBlock("Invalid configuration")
                        {
                            BlockType = InfoBlockType.Error,
                            Title = row.Configuration.Validate().Message
                        },
                        "-",
                        "-",
                        "-",
                        AhControls.ToModalLink(new A(ReplicationWizardPage.BuildUrl(row.FeedReplication_Id), "edit"))
                    )
                );

                continue;
            }

            // One table row per feed, so the shared cells span FeedIds.Length rows; Math.Max keeps
            // the rowspan at least 1. Example: three feed ids give rowspan "3", so the first row
            // carries all five cells and the two following rows carry only the feed and
            // last-replication cells.
            var rowSpan = Math.Max(row.Configuration.FeedIds.Length, 1).ToString();

            // FeedRow is a local function declared further down; index 0 fills the first row,
            // which also holds the spanning cells.
            var (feedControl, lastReplicationAhtml) = FeedRow(0);

            var mode = config.GetMode();
            // Display text for the Mode column; any mode other than the three named ones shows as
            // "Custom".
            var communicationName = mode switch
            {
                Data.ReplicationMode.Mirror => "Mirror Content",
                Data.ReplicationMode.OnDemandFromOther => "Pull Content from Other Instance",
                Data.ReplicationMode.PublishToOther => "Push Content to Other Instance",
                _ => "Custom"
            };

            // For outgoing replications "run" opens the manual-run page; for incoming ones it
            // opens a modal explaining that runs start from the other instances.
            string overviewUrl = config.Direction == ReplicationDirection.Outgoing
                ? ManuallyRunReplicationPage.BuildUrl(row.FeedReplication_Id)
                : AboutIncomingReplication.BuildUrl(row.FeedReplication_Id);

            // The Communication, Mode and action cells carry the rowspan so they appear once per
            // replication group, while the feed and last-replication cells repeat per feed.
            var innerRow = new AhTableRow(
                feedControl,
                lastReplicationAhtml,
                new AhTableCell(row.Configuration.Direction)
                {
                     Attributes =
                     {
                         ["rowspan"] = rowSpan
                     }
                },
                new AhTableCell(communicationName)
                {
                    Attributes =
                    {
                        ["rowspan"] = rowSpan
                    }
                },
                new AhTableCell(
                    new ActionButtonContainer(
                        AhControls.ToModalLink(new A(ReplicationWizardPage.BuildUrl(row.FeedReplication_Id), "edit")),
                        new SimplePageControl(
                            " | ",
                            AhControls.ToModalLink(new A(overviewUrl, "run"))
                        )
                        {
                             Visible = valid.IsValid
                        }
                    )
                )
                {
                    Attributes =
                    {
                        ["rowspan"] = rowSpan
                    }
                }
            );
            
            table.AddRow(innerRow);

            // Starts at 1 because feed index 0 is already in the first row; these rows have two
            // cells, the rest being covered by the rowspans above.
            for (int feedIdIndex = 1; feedIdIndex < row.Configuration.FeedIds.Length; feedIdIndex++)
            {
                (feedControl, lastReplicationAhtml) = FeedRow(feedIdIndex);
                innerRow = new(
                    feedControl,
                    lastReplicationAhtml
                );
                table.AddRow(innerRow);
            }

            // After the loop innerRow is the last row of the group (the first row when there is
            // one feed), so the border separates one replication from the next.
            innerRow.Style = "border-bottom: 1px solid #ccc";

            (object, object) FeedRow(int feedIdIndex)
            {
                // Arrow follows the same mode mapping as the Mode column text, with "↭" for any
                // other mode.
                var arrow = config.GetMode() switch
                {
                    ReplicationMode.Mirror => "↹",
                    ReplicationMode.OnDemandFromOther => "↤",
                    ReplicationMode.PublishToOther => "↦",
                    _ => "↭"
                };
                var thisFeed = new FeedId(config.FeedIds[feedIdIndex]);

                // outgoing to one other server
                if (config.Direction == ReplicationDirection.Outgoing)
                {
                    object feedControl;
                    object lastReplicationAhtml;
                    // Looks up executions for this feed within this replication, limited to one
                    // result; null when none exist, which selects the branches below.
                    var execution = DB.Executions_GetExecutions(
                        maximumResults: 1,
                        feedId: thisFeed.Id,
                        feedReplicationId: row.FeedReplication_Id
                    ).FirstOrDefault();

                    // Parsed only to show the host next to the remote feed name; the Uri
                    // constructor throws if RemoteUrl is not a valid absolute URI.
                    var remoteUrl = new Uri(config.RemoteUrl);

                    // Remote names are matched to local feeds by position. If RemoteFeedNames is
                    // null the lifted comparison is false, and if it is shorter than FeedIds the
                    // local feed name is used; e.g. two remote names and index 2 falls back to
                    // thisFeed.Name.
                    var remoteFeedName = (feedIdIndex < config.RemoteFeedNames?.Length) ? config.RemoteFeedNames[feedIdIndex] : thisFeed.Name;
                    var remoteFeedUrl = config.RemoteUrl + "/feeds/" + remoteFeedName;

                    feedControl = new SimplePageControl(
                        new FeedLink(thisFeed),
                        $" {arrow} ",
                        new A(remoteFeedUrl, $"{remoteFeedName} ({remoteUrl.Host})") { Target = "_blank" }
                    );

                    // No execution yet: show either "Not yet replicated" or the replication's
                    // LastRun_Date, with a tooltip explaining that only the remote feed state was
                    // checked.
                    if (execution == null)
                    {
                        if (row.LastRun_Date == null)
                            lastReplicationAhtml = new InfoBlock("Not yet replicated")
                            {
                                BlockType = InfoBlockType.Information,
                                Solid = false
                            };
                        else
                            lastReplicationAhtml = new InfoBlock(WUtil.FormatUtcDateTime(row.LastRun_Date))
                            {
                                BlockType = InfoBlockType.Information,
                                Solid = false,
                                Title = "Replication has not yet started, but the remote feed state was checked"
                            };
                    }
                    else
                    {
                        // Links to the execution's details. Pending or running executions show as
                        // in progress; finished ones map status S to Success, W to Warning and any
                        // other code to Error.
                        lastReplicationAhtml = new InfoBlock(
                            new A(ExecutionDetailsPage.BuildUrl(execution.Execution_Id), WUtil.FormatUtcDateTime(execution.Start_Date))
                        )
                        {
                            BlockType = execution!.ExecutionRunState_Code switch
                            {
                                "P" /*PendingThreadAllocation*/ => InfoBlockType.Progress,
                                "X" /*Running*/ => InfoBlockType.Progress,
                                _ => execution.ExecutionStatus_Code switch
                                {
                                    "S" /*Success*/ => InfoBlockType.Success,
                                    "W" /*Warning*/ => InfoBlockType.Warning,
                                    _ => InfoBlockType.Error
                                }
                            },
                            Solid = false
                        };
                    }

                    return (feedControl, lastReplicationAhtml);
                }
                // incoming from multiple other servers
                else
                {
                    // Incoming replications can be fed by several client instances; clients are
                    // matched to this feed by Feed_Id, and their count picks one of three layouts.
                    var serverClients = replicationClients.Where(c => c.Feed_Id == config.FeedIds[feedIdIndex]).ToList();
                    if (serverClients.Count == 0)
                    {
                        var feedControl = new SimplePageControl(
                            new FeedLink(thisFeed),
                            $" {arrow} {thisFeed}"
                        );

                        var lastReplicationAhtml = new InfoBlock("Not yet replicated")
                        {
                            BlockType = InfoBlockType.Information,
                            Solid = false
                        };

                        return (feedControl, lastReplicationAhtml);
                    }
                    else if (serverClients.Count == 1)
                    {
                        // With exactly one client its line is shown directly, whether or not it is
                        // an edge node.
                        return Client(serverClients[0]);
                    }
                    else
                    {
                        var feedControl = new SimplePageControl();
                        var lastReplicationAhtml = new SimplePageControl();

                        // With several clients, each non-edge client gets its own Div in both
                        // cells, so feed lines and date lines stay aligned one-to-one.
                        foreach (var client in serverClients.Where(c => c.EdgeNode_Indicator == false))
                        {
                            var (clientAhtml, lastReplicationDiv) = Client(client);
                            feedControl.Controls.Add(new Div(clientAhtml));
                            lastReplicationAhtml.Controls.Add(new Div(lastReplicationDiv));
                        }

                        // Edge clients are folded into a single line with their count (e.g. three
                        // give "3 edge nodes") linking to the edge nodes page, plus one status
                        // block that is Error if any of them reported an error.
                        var edgeClients = serverClients.Where(c => c.EdgeNode_Indicator == true).ToList();
                        if (edgeClients.Count > 0)
                        {
                            feedControl.Controls.Add(new Div(new FeedLink(thisFeed), $" {arrow} ", new A(EdgeNodesOverviewPage.BuildUrl(), $"{edgeClients.Count} edge nodes")));
                            lastReplicationAhtml.Controls.Add(new Div(new InfoBlock(
                                edgeClients.Any(n => n.Error_Indicator == true) ? "Errors reported" : "No errors reported"
                            )
                            {
                                BlockType = edgeClients.Any(n => n.Error_Indicator == true) ? InfoBlockType.Error : InfoBlockType.Success,
                                Solid = false
                            }));
                        }

                        return (feedControl, lastReplicationAhtml);
                    }
                }

                (object, object) Client(ReplicationClients client)
                {
                    Uri logUri;
                    // logUri is only a check that ExecutionLog_Url is an absolute URI; the link
                    // below uses the original string as its Href.
                    if (string.IsNullOrEmpty(client.ExecutionLog_Url) || !Uri.TryCreate(client.ExecutionLog_Url, UriKind.Absolute, out logUri))
                        logUri = null;

                    // Shows the client name, falling back to its IP address text when the name is
                    // null.
                    var feedControl = new SimplePageControl(
                        new FeedLink(thisFeed),
                        $" {arrow} {thisFeed} ({client.Client_Name ?? client.IPAddress_Text})"
                    );

                    // Starts as the formatted last-connection date and becomes a new-tab link to
                    // the client's execution log when that log URL is usable.
                    object lastReplicationAhtml = WUtil.FormatUtcDateTime(client.LastConnection_Date);

                    if (logUri != null)
                    {
                        lastReplicationAhtml = new A(lastReplicationAhtml)
                        {
                            Href = client.ExecutionLog_Url,
                            Target = "_blank"
                        };
                    }

                    // Status precedence: stale (last connection before the cutoff) is Warning even
                    // if errors were reported; otherwise not completed is Progress, then errors
                    // give Error, else Success. A null last-connection date compares as false and
                    // so is never treated as stale.
                    return (
                            feedControl,
                        new InfoBlock(lastReplicationAhtml)
                        {
                            BlockType = (client.LastConnection_Date < staleTime) ? InfoBlockType.Warning
                            : (client.Completed_Indicator == false) ? InfoBlockType.Progress
                            : client.Error_Indicator == true ? InfoBlockType.Error : InfoBlockType.Success,
                            Solid = false
                        }
                    );
                }
            }
        }

        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    new Breadcrumb
                    {
                        { "Replication", BuildUrl() }
                    },
                    new H1(this.Title)
                )
            ),
            new ContentContainer(

                new InfoBox(
                    type: InfoBoxType.Information,
                    new H2("Data Migration Required"),
                    new P("To use replication in ProGet 2022 and later, you'll need to perform a one-time migration that will copy your old configuration data. "),
                    new ActionButtonContainer(
                        AhControls.ToModalLink(new ButtonLink(ReplicationOfTheOldMigrationPage.BuildUrl(), "Migrate Replication"))
                    )
                )
                {
                    // The three sections below are mutually exclusive: migration prompt when
                    // legacy data exists and nothing is configured, introduction when neither
                    // exists, and the table when at least one replication exists.
                    Visible = needsMigration && replications.Count == 0
                },

                new SimplePageControl(

                    new InfoBox(
                        new P(
                            $"Replication is only available on ProGet Enterprise Edition. However, you can still configure this instance and run replications in \"dry mode\" if you'd like to play around with the feature. You can also ",
                            new A(PrivobexDotComLinks.EnterpriseTrial("inquire about an enterprise trial").Href, "request an Enterprise Trial license") { Target = "_blank" },
                            " if you'd like to fully explore the feature."
                        )
                        {
                            // The licensing paragraph shows only when the license does not include
                            // replication; the box also switches to a warning style in that case.
                            Visible = !LicensingInformation.IsReplicationInclused
                        },
                        new P(
                            "Replication requires at least two instances of ProGet Enterprise Edition. To learn more about how to configure this feature for the above scenarios and others, see our ",
                            PrivobexDocsLink.FeedReplication("Feed Replication"),
                            " documentation."
                        ),
                        new ActionButtonContainer(
                            AhControls.ToModalLink(new ButtonLink(ReplicationWizardPage.BuildUrl(), "Configure New Replication") { Solid = true })
                        )
                    )
                    {
                        BoxType = LicensingInformation.IsReplicationInclused ? InfoBoxType.Information : InfoBoxType.Warning
                    },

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
                    )
                    {
                        Class = "replication-diagrams"
                    }
                )
                {
                    // Introduction with the licensing note, docs link and use-case diagrams, shown
                    // only on an empty setup with no legacy data to migrate.
                    Visible = !needsMigration && replications.Count == 0
                },

                new SimplePageControl(
                    new HollowTabs(
                        new Tab(
                            new A(BuildUrl(), "Replication Overview"),
                            selected: true
                        ),
                        new Tab(
                            new A(EdgeNodesOverviewPage.BuildUrl(), "Edge Nodes"),
                            selected: false
                        )
                    )
                    {
                        // Tabs to the edge nodes page appear only when the license allows at least
                        // one edge node.
                        Visible = LicensingInformation.MaxEdgeNodes > 0
                    },

                    new InfoBox(
                        $"Replication is only available on ProGet Enterprise Edition. However, you can still configure this instance and run replications in \"dry mode\" if you'd like to play around with the feature. You can also ",
                        new A(PrivobexDotComLinks.EnterpriseTrial("inquire about an enterprise trial").Href, "request an Enterprise Trial license") { Target = "_blank" },
                        " if you'd like to fully explore the feature."
                    )
                    {
                        BoxType = InfoBoxType.Warning,
                        Visible = !LicensingInformation.IsReplicationInclused
                    },

                    new InfoBox(InfoBoxType.Warning,
                        new P(
                            new B("Some replication clients (i.e. other ProGet servers) have not connected to this instance in over a day. "),
                            "This may be expected if those servers have been disabled or changed IP addresses. In that case, you can just clear the stale data."
                        ),
                        new ActionButtonContainer(
                            new ActionButtonLink(ActionHandlerDirective.Create(DeleteStaleClients), "Clear Stale Clients Data")
                            {
                                RefreshOnClose = true
                            }
                        )
                    )
                    {
                        // Uses the same rule as DeleteStaleClients (non-null last connection older
                        // than one day), so the button clears exactly the clients that caused the
                        // warning at render time.
                        Visible = replicationClients.Any(c => c.LastConnection_Date != null && c.LastConnection_Date < staleTime)
                    },

                    new TitledContainer(
                        new TitledContainerHeading("Configured Replications", AhControls.ToModalLink(new A(ReplicationWizardPage.BuildUrl(), "add replication"))),
                        table
                    )
                )
                {
                    // Holds the licensing warning, stale-client warning and the replication table
                    // built above.
                    Visible = replications.Count > 0,
                }
            )
        );
    }

    /// <summary>
    /// Ajax action behind "Clear Stale Clients Data"; RefreshOnClose on that button reloads the
    /// page so the table and warning reflect the deletion.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ConfigureReplication)]
    private static void DeleteStaleClients()
    {
        // Cutoff is recomputed at call time rather than taken from render time; clients without a
        // last-connection date are never deleted.
        var staleTime = DateTime.UtcNow.Subtract(TimeSpan.FromDays(1));
        foreach (var c in DB.ReplicationClients_GetClients())
        {
            if (c.LastConnection_Date != null && c.LastConnection_Date < staleTime)
                DB.ReplicationClients_DeleteClient(c.ReplicationClient_Id);
        }
    }

    protected override void AddSideBySideResources()
    {
        // Adds the page's side-by-side stylesheet to the resources that base class includes.
        base.IncludeClientResource(new StylesheetResource("/pages/replication/replicationoverviewpage.cs.css"));
    }

    /// <summary>
    /// Modal opened by the "run" link of incoming replications; it shows static guidance, a link to
    /// add a manual incoming connection, and a close button.
    /// </summary>
    [PageTitle("About Incoming Replication")]
    [CanonicalUrl("/replication/about-incoming")]
    [SecuredTaskRequired(ProGetSecuredTask.ConfigureReplication)]
    [ModalPage]
    public sealed class AboutIncomingReplication : ProGetSimplePage
    {
        /// <summary>
        /// Puts the replication id in the query string, which binds to FeedReplicationId below.
        /// </summary>
        public static string BuildUrl(int feedReplicationId) => HttpArgumentProvider.BuildUrl<AboutIncomingReplication>(Arg(nameof(FeedReplicationId), feedReplicationId));

        [QueryStringArgument]
        public int FeedReplicationId { get; set; }

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                InfoBox.Info(
                    new P("Because this replication configured for incoming communication, you'll need to navigate to the other instances to run a replication. If you're not seeing the other instances that have connected, make check the logs on the other instances."),
                    new P("If you want to test the UI, you can ", new A(AddManualIncomingPage.BuildUrl(), "manually add a connection"), " to simulate this.")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
