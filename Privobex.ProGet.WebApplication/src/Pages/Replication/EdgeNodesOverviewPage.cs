/*
 * Builds an admin page that lists replication clients flagged as edge nodes. The records are
 * filtered, sorted and grouped into one instance per IP, category and name, and each instance gets
 * one table row per replicated feed. Tables are created lazily, one per instance category, and
 * then placed under a banner, tabs, a license warning and an empty-state box. A delete button
 * calls DeleteNodeAsync through AJAX to remove every edge-node record for an IP. Two nested modal
 * pages explain how nodes appear, and one of them writes a manual test record through
 * ReplicationClients_CreateOrUpdateEntry.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Replication;

/// <summary>
/// The page and its delete handler both require the ReplicationReceive task, so a user who can view
/// nodes can also delete them.
/// </summary>
[CanonicalUrl("/replication/edge-nodes")]
[PageTitle("Edge Node Instances")]
[SecuredTaskRequired(ProGetSecuredTask.ReplicationReceive)]
internal sealed class EdgeNodesOverviewPage : ProGetSimplePage
{
    /// <summary>
    /// Used by the Edge Nodes tab below to link back to this page.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<EdgeNodesOverviewPage>();

    protected override void CreateChildControls()
    {
        // Runs on every build of the page, before the node list is read; DeleteNodeAsync makes the
        // same call after it removes records.
        NotificationBar.ClearLicenseViolationNotification(this.Context);

        var clientNodeGroups = DB.ReplicationClients_GetClients()
            .Where(c => (bool)c.EdgeNode_Indicator)
            .OrderBy(c => (c.InstanceCategory_Name, c.Client_Name))
            .GroupBy(c => new { c.IPAddress_Text, c.InstanceCategory_Name, c.Client_Name })
            .ToList();

        var pageControls = new List<SimplePageControl>();
        // Case-insensitive keys make "Europe" and "europe" share one table, and the heading shows
        // whichever spelling came first.
        var tablesByCategoryName = new Dictionary<string, AhTable>(StringComparer.OrdinalIgnoreCase);

        foreach (var nodeGroup in clientNodeGroups)
        {
            var first = nodeGroup.First();
            // Records with no category are collected under the heading "Edge Nodes".
            var category = first.InstanceCategory_Name ?? "Edge Nodes";
            // A table and its titled container are created the first time a category is seen.
            // Adding the container to pageControls at that moment makes the sections appear in
            // sorted group order.
            if (!tablesByCategoryName.TryGetValue(category, out var table))
            {
                tablesByCategoryName[category] = table = new AhTable(
                    new AhTableHeaderRow("Instance name (IP)", "Replicated Feeds", "Status", "")
                )
                {
                    Classes = { "edge-nodes-table" }
                };
                pageControls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            category,
                            AhControls.ToModalLink(new A(AddEdgeNodePage.BuildUrl(), "add node"))
                        ),
                        table
                    )
                );
            }

            // Materialized so the feed count can set rowspans and the loop can index rows.
            var feedRows = nodeGroup.ToList();

            var instanceNameColumn = nodeGroup.Key.IPAddress_Text;
            if (!string.IsNullOrEmpty(first.Client_Name))
            {
                instanceNameColumn = $"{nodeGroup.Key.Client_Name} ({nodeGroup.Key.IPAddress_Text})";
            }
            // The rowspan equals the number of feed rows, so this single cell covers all of the
            // instance's rows in the table.
            AhTableCell createInstanceCell() => new AhTableCell(instanceNameColumn) { Attributes = { { "rowspan", feedRows.Count.ToString() } } };
            AhTableCell instanceNameCell = createInstanceCell();

            for (var i = 0; i < feedRows.Count; i++)
            {
                var feed = feedRows[i];
                var feedNameCell = new AhTableCell();
                var statusCell = new AhTableCell();
                feedNameCell.Controls.Add(new Div(new FeedLink(feed.Feed_Id)));
                RenderConnectionStatus(feed, statusCell);
                // Only the first row carries the instance cell and the delete cell, and both span
                // the whole group. With three feeds the rows are marked first-row, unmarked and
                // last-row. A node with a single feed gets only first-row, because i is both 0 and
                // Count − 1 and the first branch wins.
                if (i == 0)
                {
                    // The delete button passes the IP of the group's first record and refreshes
                    // the page when it closes.
                    table.AddRow(
                        new AhTableRow(instanceNameCell, feedNameCell, statusCell, new AhTableCell(
                            new ActionButtonContainer(
                                new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<string>(DeleteNodeAsync, first.IPAddress_Text)) { RefreshOnClose = true }
                            )
                        )
                        {
                            Attributes = { { "rowspan", feedRows.Count.ToString() } }
                        })
                        {
                            Class = "first-row"
                        }
                    );
                }
                else if (i == feedRows.Count - 1)
                {
                    table.AddRow(new AhTableRow(feedNameCell, statusCell) { Class = "last-row" });
                }
                else
                {
                    table.AddRow(new AhTableRow(feedNameCell, statusCell));
                }
            }
        }

        // The license warning counts instances (groups), not feed records. For example, with 7
        // groups and MaxEdgeNodes of 5, it says 2 nodes must be deleted, and it is hidden when the
        // count is at or below the limit.
        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    new Breadcrumb()
                    {
                        { "Replication", ReplicationOverviewPage.BuildUrl() },
                    },
                    new H1(this.Title)
                )
            ),
            new ContentContainer(
                new HollowTabs(
                    new Tab(new A(ReplicationOverviewPage.BuildUrl(), "Replication Overview"), false),
                    new Tab(new A(BuildUrl(), "Edge Nodes"), true)
                ),
                new InfoBox(
                    InfoBoxType.Warning,
                    new P([
                        $"There are {clientNodeGroups.Count} edge nodes connected to this server, but your license only allows {LicensingInformation.MaxEdgeNodes} nodes. ",
                        $"Edge node replication is disabled until {clientNodeGroups.Count - LicensingInformation.MaxEdgeNodes} nodes have been deleted from the table below."
                    ])
                )
                {
                    Visible = clientNodeGroups.Count > LicensingInformation.MaxEdgeNodes
                },
                new InfoBox(
                    [
                        new P("No edge nodes have connected to this instance."),
                        new ActionButtonContainer(AhControls.ToModalLink(new ButtonLink(AddEdgeNodePage.BuildUrl(), "Add Node")))
                    ]
                )
                {
                    // The empty-state box is shown only when no edge-node records exist; in that
                    // case pageControls is also empty.
                    Visible = clientNodeGroups.Count == 0
                },
                pageControls
            )
        );
    }

    /// <summary>
    /// Deletes by IP alone, so every edge-node record at that address is removed, across all feeds
    /// and even when the records carry different instance names or categories. Records at that IP
    /// that are not edge nodes are kept.
    /// </summary>
    [Privobex.Web.Handlers.AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ReplicationReceive)]
    private static async Task DeleteNodeAsync(string ipAddress)
    {
        var allClients = await DB.ReplicationClients_GetClientsAsync();

        var edgeNodesToRemove = allClients
            .Where(c => (bool)c.EdgeNode_Indicator && c.IPAddress_Text == ipAddress);
        foreach (var client in edgeNodesToRemove)
        {
            await DB.ReplicationClients_DeleteClientAsync(client.ReplicationClient_Id);
        }
        NotificationBar.ClearLicenseViolationNotification(AhHttpContext.Current);
    }

    protected override void AddSideBySideResources()
    {
        // Loads the stylesheet that goes with this page, which carries the edge-nodes-table,
        // first-row and last-row classes set above.
        this.IncludeClientResource(new StylesheetResource("/pages/replication/edgenodesoverviewpage.cs.css"));
    }

    /// <summary>
    /// Appends exactly one Div holding an InfoBlock to the given cell. The checks run in order:
    /// never connected gives Pending; a last check-in more than an hour ago gives Warning; readable
    /// last-execution XML gives a detailed replication state and an early return; otherwise the
    /// error flag decides. It is internal static, so it takes all its input from the record passed
    /// in.
    /// </summary>
    internal static void RenderConnectionStatus(ReplicationClients connection, AhTableCell statuses)
    {
        // In hours. A node that last connected 90 minutes ago fails this check and shows "Not
        // Connected".
        const int nearTimeThreshold = 1;
        bool slow = false;
        InfoBlockType status;
        if (connection.LastConnection_Date == null)
        {
            // never connected
            status = InfoBlockType.Pending;
        }
        else if (connection.LastConnection_Date.Value.ToUniversalTime().AddHours(nearTimeThreshold) < DateTime.UtcNow)
        {
            // Remembered so the tooltip further down can explain a Warning caused by a stale
            // check-in.
            slow = true;
            status = InfoBlockType.Warning;
        }
        else if (connection.LastSpokeExecution_XML != null && connection.LastSpokeExecution_XML.TryDeserializeFromPersistedObjectXml<LastReplicationInformation>(out var repl))
        {
            // Failure is the starting value. It stays only when ExecutionState is neither P nor X
            // and ExecutionStatus is neither S nor W.
            status = InfoBlockType.Failure;
            string description = "Last replication ended with an error, see edge node for more information.";
            if (repl.ExecutionState == "P")
            {
                status = InfoBlockType.Info;
                description = "Replication Pending.";
            }
            else if (repl.ExecutionState == "X")
            {
                // A running replication is stuck if the last download was more than 5 minutes ago.
                // If it has no download date, only the 12-hour run-time check applies. For
                // example, a run started 13 hours ago with a download 2 minutes ago gives a
                // Warning.
                if (repl.LastDownloadDate != null && repl.LastDownloadDate.Value.ToUniversalTime().AddMinutes(5) < DateTime.UtcNow)
                {
                    status = InfoBlockType.Failure;
                    description = "Replication is stuck. Last download was more than 5 minutes ago.";
                }
                else if (repl.ExecutionRunDate.ToUniversalTime().AddHours(12) < DateTime.UtcNow)
                {
                    status = InfoBlockType.Warning;
                    description = "Replication is taking longer than expected.";
                }
                else
                {
                    status = InfoBlockType.Info;
                    description = "Replication is in progress.";
                }
            }
            else if (repl.ExecutionStatus == "S")
            {
                status = InfoBlockType.Success;
                description = "Replication completed successfully.";
            }
            else if (repl.ExecutionStatus == "W")
            {
                status = InfoBlockType.Warning;
                description = "Replication completed with warnings.";
            }
            // The visible text is the run's start time, linked to the execution log when a URL
            // exists, and the state description appears as the block's title.
            statuses.Controls.Add(
                new Div(
                    new InfoBlock(
                        !string.IsNullOrWhiteSpace(connection.ExecutionLog_Url)
                            ? new A(WUtil.FormatUtcDateTime(repl.ExecutionRunDate, DateTimeFormat.Full)) { Href = connection.ExecutionLog_Url }
                            : WUtil.FormatUtcDateTime(repl.ExecutionRunDate, DateTimeFormat.Full)
                    )
                    {
                        BlockType = status,
                        Solid = false,
                        Title = description
                    }
                )
            );
            // Returning here keeps the generic status block below from being added as a second
            // block.
            return;
        }
        else
        {
            // A connection with no error maps to Success whether or not Completed_Indicator is
            // Yes.
            if ((bool)connection.Error_Indicator)
            {
                status = InfoBlockType.Failure;
            }
            else if (connection.Completed_Indicator == YNIndicator.Yes)
            {
                status = InfoBlockType.Success;
            }
            else
            {
                status = InfoBlockType.Success;
            }
        }

        // Only Pending, Warning, Success and Failure can reach this point, and Failure falls to
        // the default text "Failed".
        string statusText = status switch
        {
            InfoBlockType.Pending => "Not yet replicated",
            InfoBlockType.Warning => "Not Connected",
            InfoBlockType.Success => "Connected",
            _ => "Failed"
        };
        statuses.Controls.Add(
            new Div(
                    new InfoBlock(
                        !string.IsNullOrWhiteSpace(connection.ExecutionLog_Url)
                            ? new A(statusText) { Href = connection.ExecutionLog_Url }
                            : statusText
                    )
                    {
                        // Status_Text from the record takes priority. Otherwise the tooltip
                        // explains a Pending or stale status and stays empty for a recent
                        // connection.
                        BlockType = status,
                        Solid = false,
                        Title = connection.Status_Text ?? (connection.LastConnection_Date == null
                            ? "Edge node has not connected to hub"
                            : slow ? "Edge node has not checked in recently." : string.Empty)
                    }
                )
        );
    }

    /// <summary>
    /// A purely informational modal opened by the "add node" links; it links on to the
    /// manual-record form.
    /// </summary>
    [PageTitle("Add Edge Node Instance")]
    [CanonicalUrl("/administration/edge-nodes/add")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ReplicationReceive)]
    public sealed class AddEdgeNodePage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AddEdgeNodePage>();

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                InfoBox.Info(
                    new P("ProGet Edge Nodes will be automatically added to this page once it connects to this instance. If you're not seeing the edge nodes that have connected, make sure that you've configured incoming replication and check the logs on the other instances."),
                    new P(["If you want to test the UI, you can ", new A(AddManualEdgeNodePage.BuildUrl(), "manually add a connection"), " to simulate this."])
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }

    /// <summary>
    /// A modal form that writes one replication client record by hand for one chosen feed.
    /// </summary>
    [PageTitle("Add Manual Connection Record")]
    [CanonicalUrl("/administration/edge-nodes/add/manual")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ReplicationReceive)]
    public sealed class AddManualEdgeNodePage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AddManualEdgeNodePage>();

        protected override void CreateChildControls()
        {
            // Group id 0 stands for feeds with no group. When no groups exist at all it maps to
            // null, so the options are not put into any optgroup.
            var feedGroups = DB.FeedGroups_GetGroups().ToDictionary(g => g.FeedGroup_Id, g => g.FeedGroup_Name);
            feedGroups.Add(0, feedGroups.Count == 0 ? null : "«no group»");

            // Each option shows the feed name and posts the feed id, which AH.ParseInt reads when
            // the form is submitted.
            var ddlFeed = new Select(FeedCache.GetFeeds(false).Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString()) { OptGroup = feedGroups[f.FeedGroup_Id ?? 0] }));
            var txtInstanceName = new AhTextInput { Required = true };
            // Prefilled with the IP address of the current request.
            var txtIPAddress = new AhTextInput { Required = true, Value = this.Context.Request.GetClientIPAddress() };
            // Prefilled from the version of the assembly that holds ProGetConfig and from the
            // server's OS version string.
            var txtUserAgent = new AhTextInput { Required = true, Value = $"ProGet/{typeof(ProGetConfig).Assembly.GetName().Version} ({Environment.OSVersion})" };
            var chkEdge = new AhCheckboxInput { LabelText = "Incoming instance is an Edge Node" };
            var txtCategory = new AhTextInput { Placeholder = "not set (only used for Edge Nodes)" };
            var txtSubcategory = new AhTextInput { Placeholder = "not set (only used for Edge Nodes)" };
            var chkError = new AhCheckboxInput { LabelText = "Incoming instance reported an error" };
            var txtErrorText = new AhTextInput();
            var txtLastEvent = new AhTextInput { Placeholder = "e.g. GET MyPackage.1.2.3" };

            // The error-text field is shown only while the error checkbox is ticked.
            this.MainContent.Add(
                InfoBox.Warning("The only reason to enter a manual connection record is to test the feature/UI. This will overwrite a replication record with the same IP or Instance Name."),
                new SlimFormField("Feed replicated:", ddlFeed) { Category = "General"},
                new SlimFormField("Incoming IP Address:", new Div(txtIPAddress), new Div(chkEdge)) { Category = "General" },
                new SlimFormField("Instance name:", txtInstanceName) { Category = "General" },
                new SlimFormField("Instance category:", txtCategory) { Category = "Advanced" },
                new SlimFormField("Instance subcategory:", txtSubcategory) { Category = "Advanced" },
                new SlimFormField("User agent:", txtUserAgent) { Category = "Advanced" },
                new SlimFormField("Last event:", new Div(txtLastEvent), new Div(chkError)) { Category = "Advanced" },
                new Hideable(new SlimFormField("Error text:", txtErrorText) { Category = "Advanced" }) { Hideable.ShowIfChecked(chkError) },
                new ActionButtonContainer(
                    new CloseModalButtonLink(),
                    new PostBackButtonLink("Add Manual Record", () =>
                    {
                        // A user agent longer than 50 characters is cut to its first 50; an
                        // 80-character value keeps characters 0 to 49.
                        var userAgent = txtUserAgent.Value;
                        // Blank or whitespace-only category, subcategory, error and last-event
                        // fields are trimmed and stored as null, not as empty strings.
                        DB.ReplicationClients_CreateOrUpdateEntry(
                            feedId: AH.ParseInt(ddlFeed.SelectedValue),
                            ipAddress: txtIPAddress.Value,
                            clientName: txtInstanceName.Value,
                            clientUserAgent: userAgent != null && userAgent.Length > 50 ? userAgent[0..50] : userAgent,
                            hasEdgeNode: chkEdge.Checked,
                            instanceCategory: AH.NullIf(txtCategory.Value.Trim(), string.Empty),
                            instanceSubCategory: AH.NullIf(txtSubcategory.Value.Trim(), string.Empty),
                            hasError: chkError.Checked,
                            errorText: AH.NullIf(txtErrorText.Value.Trim(), string.Empty),
                            lastEvent: AH.NullIf(txtLastEvent.Value.Trim(), string.Empty)
                        );
                        // Closes the modal only after the record has been written.
                        this.CloseModalWindow(true);
                    })
                )
            );
        }
    }
}
