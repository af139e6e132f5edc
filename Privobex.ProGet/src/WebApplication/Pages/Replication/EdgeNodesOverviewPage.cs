/*
 * Renders the replication page that lists edge-node connections, with one titled table per
 * instance category, a delete action for each connection, and warnings about the license limit.
 * CreateChildControls reads all replication client records and keeps the edge nodes. It groups
 * records that share IP, category and name, then emits one table row per replicated feed; the name
 * and delete cells span all of a group's rows. DescribeStatus turns a record's last connection
 * date and persisted last-replication XML into a coloured status block. DeleteNodeAsync, wired to
 * each delete button, removes the edge-node records for an IP. Two nested modal pages explain how
 * nodes appear and let an administrator insert a manual record to test the UI.
 */
using System.Text.Json.Serialization;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.Data;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.Pages.Replication;

[PageTitle("Edge Node Instances")]
[CanonicalUrl("/replication/edge-nodes")]
[SecuredTaskRequired(SecuredTasks.ManageReplication)]
internal sealed class EdgeNodesOverviewPage : ProGetSimplePage
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<EdgeNodesOverviewPage>();
    }

    protected override void CreateChildControls()
    {
        // The license violation notification is cleared on every render, before the connection
        // count below is compared with the license limit.
        NotificationBar.ClearLicenseViolationNotification(this.Context);

        // Sorting happens before grouping, and LINQ GroupBy keeps the order in which keys first
        // appear, so groups come out ordered by category and then name. Because the IP is part of
        // the key, two records with the same name but different IPs form separate groups.
        // connections.Count therefore counts groups, not records, and that count drives both info
        // boxes.
        var connections = DB.ReplicationClients_GetClients()
            .Where(c => c.EdgeNode_Indicator)
            .OrderBy(c => (c.InstanceCategory_Name, c.Client_Name))
            .GroupBy(c => (c.IPAddress_Text, c.InstanceCategory_Name, c.Client_Name))
            .ToList();

        var divs = new List<SimplePageControl>();
        // Category lookup ignores case, so "East" and "east" share one table, whose heading uses
        // the spelling met first.
        var tables = new Dictionary<string, AhTable>(StringComparer.OrdinalIgnoreCase);

        foreach (var grp in connections)
        {
            var connection = grp.First();
            // Records with no category go into a table titled "Edge Nodes", which a record whose
            // category is literally "Edge Nodes" would also share.
            var categoryName = connection.InstanceCategory_Name ?? "Edge Nodes";

            // The first group of a category creates its table and container; divs keeps the
            // containers in creation order, which follows the sort above.
            if (!tables.TryGetValue(categoryName, out var table))
            {
                tables[categoryName] = table = new AhTable(new AhTableHeaderRow("Instance name (IP)", "Replicated Feeds", "Status", ""))
                {
                    Classes = { "edge-nodes-table" }
                };
                divs.Add(new TitledContainer(
                    new TitledContainerHeading(categoryName, AhControls.ToModalLink<SimpleHtml.A>(new(AddEdgeNodePage.BuildUrl(), "add node"))),
                    table
                ));
            }

            var currentNodes = grp.ToList();

            var refText = grp.Key.IPAddress_Text;
            if (!string.IsNullOrEmpty(connection.Client_Name))
                refText = grp.Key.Client_Name + " (" + grp.Key.IPAddress_Text + ")";

            // The name cell spans every feed row of the group and goes into the first row only.
            // For example, a group with 3 feeds gets rowspan "3": its first row has 4 cells and
            // the next two rows have 2 cells each.
            var alphaCell = new AhTableCell(refText) { Attributes = { { "rowspan", currentNodes.Count.ToString() } } };

            for (var i =0; i < currentNodes.Count; i++)
            {
                var node = currentNodes[i];

                var idCell = new AhTableCell();
                idCell.Controls.Add(new Div(new FeedLink(node.Feed_Id)));

                var statusCell = new AhTableCell();
                DescribeStatus(node, statusCell);

                // A group with a single feed takes only this branch, so it is marked first-row but
                // never last-row. The delete button is bound to the IP alone, so clicking it also
                // removes records in other groups that share this IP under a different name.
                if (i == 0)
                {
                    table.AddRow(
                        new AhTableRow(
                            alphaCell,
                            idCell,
                            statusCell,
                            new AhTableCell(new ActionButtonContainer(
                                new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync(DeleteNodeAsync, connection.IPAddress_Text))
                                {
                                    RefreshOnClose = true
                                }
                            )) { Attributes = { { "rowspan", currentNodes.Count.ToString() } } }
                        )
                        { Class = "first-row" }
                    );
                }
                else if (i == currentNodes.Count - 1)
                {
                    // The first-row and last-row classes let the page stylesheet set group
                    // boundaries; middle rows get no class.
                    table.AddRow(
                        new AhTableRow(idCell, statusCell) { Class = "last-row" }
                    );
                }
                else
                {
                    table.AddRow(
                        new AhTableRow(idCell, statusCell)
                    );
                }
            }
        }

        // Example for the warning below: with 7 connection groups and a limit of 5, the text asks
        // for 2 nodes to be deleted; it is visible only when the count exceeds the limit.
        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    new Breadcrumb() { { "Replication", ReplicationOverviewPage.BuildUrl() } },
                    new H1(this.Title)
                )
            ),
            new ContentContainer(
                new HollowTabs(
                    new Tab(new SimpleHtml.A(ReplicationOverviewPage.BuildUrl(), "Replication Overview"), false),
                    new Tab(new SimpleHtml.A(BuildUrl(), "Edge Nodes"),true),
                    new Tab(new SimpleHtml.A(SystemReplicationOverviewPage.BuildUrl(), "System Replication Overview"),false)
                ),
                new InfoBox(InfoBoxType.Warning, new P($"There are {connections.Count} edge nodes connected to this server, but your license only allows {LicensingInformation.MaxEdgeNodes} nodes. ", $"Edge node replication is disabled until {connections.Count - LicensingInformation.MaxEdgeNodes} nodes have been deleted from the table below."))
                {
                    Visible = connections.Count > LicensingInformation.MaxEdgeNodes
                },
                new InfoBox(InfoBoxType.Info, new P("No edge nodes have connected to this instance."), new ActionButtonContainer(AhControls.ToModalLink<ButtonLinks.ButtonLink>(new(AddEdgeNodePage.BuildUrl(), "Add Node"))))
                {
                    // This box shows only when no groups exist, in which case divs is also empty.
                    Visible = connections.Count == 0
                },
                divs
            )
        );
    }

    [AjaxMethod]
    [SecuredTaskRequired(SecuredTasks.ManageReplication)]
    private static async Task DeleteNodeAsync(string ipAddress)
    {
        // All records are loaded and filtered in memory with an exact, case-sensitive string match
        // on the IP; the matching records are then deleted one after another.
        var connections = (await DB.ReplicationClients_GetClientsAsync()).Where(c => c.EdgeNode_Indicator && c.IPAddress_Text == ipAddress);
        foreach (var c in connections)
            await DB.ReplicationClients_DeleteClientAsync(c.ReplicationClient_Id);

        // Being static, the method reaches the current request through AhHttpContext.Current
        // rather than this.Context.
        NotificationBar.ClearLicenseViolationNotification(AhHttpContext.Current);
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/replication/edgenodesoverviewpage.cs.css"));
    }


    /// <summary>
    /// The checks run in a fixed order of precedence, and the first one that matches decides the
    /// status. Those are a missing connection date, then a connection older than an hour, then
    /// parsable last-replication XML, then the error flag. Only the XML branch writes its own block
    /// and returns early.
    /// </summary>
    private static void DescribeStatus(Tables.ReplicationClients connection, AhTableCell statuses)
    {
        InfoBlockType ibState;
        var timeoutDetected = false;

        if (connection.LastConnection_Date == null)
        {
            ibState = InfoBlockType.Information;
        }
        else if (connection.LastConnection_Date.Value.ToUniversalTime().AddHours(1) < DateTime.UtcNow)
        {
            timeoutDetected = true;
            ibState = InfoBlockType.Warning;
        }
        else if (connection.LastSpokeExecution_XML is not null && Persistence.TryDeserializeFromPersistedObjectXml<LastReplicationInformation>(connection.LastSpokeExecution_XML, out var lastReplication))
        {
            // These defaults stand when the state is neither P nor X and the status is neither S
            // nor W.
            var lineType = InfoBlockType.Failure;
            var reasonText = "Last replication ended with an error, see edge node for more information.";
            // ExecutionState is tested for P and X first; ExecutionStatus is consulted only when
            // the state is neither.
            if (lastReplication.ExecutionState == "P")
            {
                lineType = InfoBlockType.Progress;
                reasonText = "Replication Pending.";
            }
            else if (lastReplication.ExecutionState == "X")
            {
                // The stalled-download check comes before the 12-hour check. Example: a run
                // started 2 hours ago whose last download was 6 minutes ago is reported as stuck.
                // With no download date, only the run age is checked.
                if(lastReplication.LastDownloadDate != null && lastReplication.LastDownloadDate.Value.ToUniversalTime().AddMinutes(5) < DateTime.UtcNow)
                {
                    lineType = InfoBlockType.Failure;
                    reasonText = "Replication is stuck. Last download was more than 5 minutes ago.";
                }
                else if (lastReplication.ExecutionRunDate.ToUniversalTime().AddHours(12) < DateTime.UtcNow)
                {
                    lineType = InfoBlockType.Warning;
                    reasonText = "Replication is taking longer than expected.";
                }
                else
                {
                    lineType = InfoBlockType.Progress;
                    reasonText = "Replication is in progress.";
                }
            }
            else if (lastReplication.ExecutionStatus == "S")
            {
                lineType = InfoBlockType.Success;
                reasonText = "Replication completed successfully.";
            }
            else if (lastReplication.ExecutionStatus == "W")
            {
                lineType = InfoBlockType.Warning;
                reasonText = "Replication completed with warnings.";
            }

            // The block's text is the run date, turned into a link to the execution log when a log
            // URL is set.
            statuses.Controls.Add(
                new Div(
                    new InfoBlock(string.IsNullOrWhiteSpace(connection.ExecutionLog_Url) ? (object)WUtil.FormatUtcDateTime(lastReplication.ExecutionRunDate, DateTimeFormat.Full) : new Privobex.Web.Controls.SimpleHtml.A(WUtil.FormatUtcDateTime(lastReplication.ExecutionRunDate, DateTimeFormat.Full)) { Href = connection.ExecutionLog_Url })
                    {
                        BlockType = lineType,
                        Solid = false,
                        Title = reasonText
                    }
                )
            );
            // Returning here skips the generic block built below.
            return;
        }
        else if (connection.Error_Indicator)
        {
            ibState = InfoBlockType.Failure;
        }
        else if (connection.Completed_Indicator == true)
        {
            // Both this branch and the fallback give Success, so a connected node with no error
            // shows "Connected" whether or not it completed.
            ibState = InfoBlockType.Success;
        }
        else
        {
            ibState = InfoBlockType.Success;
        }

        // Failure and any other type fall to "Failed"; among the states set above, only Failure
        // reaches that arm.
        var index = ibState switch
        {
            InfoBlockType.Information => "Not yet replicated",
            InfoBlockType.Warning => "Not Connected",
            InfoBlockType.Success => "Connected",
            _ => "Failed"
        };

        var ib = new InfoBlock(string.IsNullOrWhiteSpace(connection.ExecutionLog_Url) ? index : new Privobex.Web.Controls.SimpleHtml.A(index) { Href = connection.ExecutionLog_Url })
        {
            BlockType = ibState,
            Solid = false,
            Title = connection.Status_Text ?? (connection.LastConnection_Date == null ? "Edge node has not connected to hub" : (timeoutDetected ? "Edge node has not checked in recently." : string.Empty))
        };

        statuses.Controls.Add(
            new Div(ib)
        );
    }

    /// <summary>
    /// Modal, opened from each category heading and the empty-state box, explaining that edge nodes
    /// appear on their own once they connect, with a link to the manual record form.
    /// </summary>
    [PageTitle("Add Edge Node Instance")]
    [CanonicalUrl("/administration/edge-nodes/add")]
    [SecuredTaskRequired(SecuredTasks.ManageReplication)]
    [ModalPage]
    public sealed class AddEdgeNodePage : ProGetSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<EdgeNodesOverviewPage.AddEdgeNodePage>();
        }
        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                InfoBox.Info(
                    new P("ProGet Edge Nodes will be automatically added to this page once it connects to this instance. If you're not seeing the edge nodes that have connected, make sure that you've configured incoming replication and check the logs on the other instances."),
                    new P("If you want to test the UI, you can ", new SimpleHtml.A(AddManualEdgeNodePage.BuildUrl(), "manually add a connection"), " to simulate this.")
                ),
                new ActionButtonContainer(new ButtonLinks.CloseModalButtonLink())
            );
        }
    }

    /// <summary>
    /// Modal form that writes a replication client record by hand to exercise the overview UI,
    /// through the same create-or-update call keyed as the warning below describes.
    /// </summary>
    [PageTitle("Add Manual Connection Record")]
    [CanonicalUrl("/administration/edge-nodes/add/manual")]
    [SecuredTaskRequired(SecuredTasks.ManageReplication)]
    [ModalPage]
    public sealed class AddManualEdgeNodePage : ProGetSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<EdgeNodesOverviewPage.AddManualEdgeNodePage>();
        }
        protected override void CreateChildControls()
        {
            var feedGroups = DB.FeedGroups_GetGroups().ToDictionary(g => g.FeedGroup_Id, g => g.FeedGroup_Name);
            // Id 0 holds feeds without a group; when no groups exist its label is null, so the
            // options render without an option group.
            feedGroups.Add(0, feedGroups.Count == 0 ? null : "«no group»");

            // A feed with no group id maps to 0 through GetValueOrDefault and lands in the entry
            // added above.
            var ddlFeed = new Select(FeedCache.GetFeeds().Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString()) { OptGroup = feedGroups[f.FeedGroup_Id.GetValueOrDefault()]} ));

            var txtInstanceName = new AhTextInput() { Required = true };
            // The IP field is prefilled with the requesting client's address.
            var txtIPAddress = new AhTextInput() { Required = true, Value = Context.Request.GetClientIPAddress() };
            // The default user agent combines the assembly version with the OS version string.
            var txtUserAgent = new AhTextInput
            {
                Required = true,
                Value = $"ProGet/{typeof(ProGetConfig).Assembly.GetName().Version} ({Environment.OSVersion})"
            };


            var chkEdge = new AhCheckboxInput { LabelText = "Incoming instance is an Edge Node" };
            var txtCategory = new AhTextInput { Placeholder = "not set (only used for Edge Nodes)" };
            var txtSubcategory = new AhTextInput { Placeholder = "not set (only used for Edge Nodes)" };

            var chkError = new AhCheckboxInput { LabelText = "Incoming instance reported an error" };
            var txtErrorText = new AhTextInput();
            var txtLastEvent = new AhTextInput { Placeholder = "e.g. GET MyPackage.1.2.3" };

            this.MainContent.Add(
                InfoBox.Warning("The only reason to enter a manual connection record is to test the feature/UI. This will overwrite a replication record with the same IP or Instance Name."),
                new SlimFormField("Feed replicated:", ddlFeed) { Category = "General" },
                new SlimFormField("Incoming IP Address:", new Div(txtIPAddress), new Div(chkEdge)) { Category = "General" },
                new SlimFormField("Instance name:", txtInstanceName) { Category = "General" },
                new SlimFormField("Instance category:", txtCategory) { Category = "Advanced" },
                new SlimFormField("Instance subcategory:", txtSubcategory) { Category = "Advanced" },
                new SlimFormField("User agent:", txtUserAgent) { Category = "Advanced" },
                new SlimFormField("Last event:", new Div(txtLastEvent), new Div(chkError)) { Category = "Advanced" },
                new Hideable(
                    new SlimFormField("Error text:", txtErrorText)
                    {
                        Category = "Advanced"
                    }
                ) { { Hideable.ShowIfChecked(chkError) } },
                new ActionButtonContainer(
                    new ButtonLinks.CloseModalButtonLink(),
                    new ButtonLinks.PostBackButtonLink("Add Manual Record", () =>
                    {
                        // The user agent is cut to its first 50 characters, and trimmed empty text
                        // fields become null; for example, a category of "   " is stored as null.
                        DB.ReplicationClients_CreateOrUpdateEntry(
                            ddlFeed.SelectedValue.ParseInt(),
                            clientAddress: txtIPAddress.Value,
                            instanceName: txtInstanceName.Value,
                            clientUserAgent: txtUserAgent.Value?[..Math.Min(50, txtUserAgent.Value.Length)],
                            edgeNode_ind: chkEdge.Checked,
                            instanceCategoryName: txtCategory.Value.Trim().NullIf(string.Empty),
                            instanceSubcategoryName: txtSubcategory.Value.Trim().NullIf(string.Empty),
                            isError: chkError.Checked,
                            lastError: txtErrorText.Value.Trim().NullIf(string.Empty),
                            eventText: txtLastEvent.Value.Trim().NullIf(string.Empty)
                        );

                        // The modal closes only after the record has been written.
                        CloseModalWindow();
                    })
                )
            );
        }
    }
}
