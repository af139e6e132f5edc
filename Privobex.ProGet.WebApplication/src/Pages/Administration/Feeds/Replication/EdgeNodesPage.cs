/*
 * Lists edge-node replication clients on an admin page, one row per IP address, in a separate
 * titled table for each instance category. Each row shows the feeds replicated from that IP and a
 * status block for each record. Its delete button calls DeleteNodeAsync over AJAX, which removes
 * every edge-node record for that IP and clears the license-violation notification. An error box
 * appears when the number of distinct IPs exceeds the licensed maximum. Two nested modal pages
 * explain how nodes appear and let an admin write a manual connection record for testing.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Pages.Connectors;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using static Privobex.Web.Controls.AhControls;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Replication
{
    [PageTitle("Edge Node Instances")]
    [CanonicalUrl("/administration/edge-nodes")]
    [SecuredTaskRequired(ProGetSecuredTask.AdminFeedReplication)]
    internal sealed class EdgeNodesPage : ProGetSimplePageBase
    {
        public static string BuildUrl() => ProGetSimplePageBase.BuildUrl<EdgeNodesPage>();

        protected override void CreateChildControls()
        {
            // Records are sorted by the (category, client name) tuple before grouping by IP, and
            // GroupBy keeps first-appearance order, so groups and the records inside them stay in
            // that sorted order. The number of groups, not records, is the node count checked
            // against the license below, so three feeds replicated from one IP count as one node.
            var edgeReplicationClients = DB.ReplicationClients_GetClients()
                .Where(c => c.EdgeNode_Indicator)
                .OrderBy(c => (c.InstanceCategory_Name, c.Client_Name))
                .GroupBy(c => c.IPAddress_Text)
                .ToList();

            // Category keys are case-insensitive, so "Europe" and "europe" share one table, and
            // its heading uses the spelling of the first group seen.
            var tablesByEdgeCategory = new Dictionary<string, AhTable>(StringComparer.OrdinalIgnoreCase);
            // The list holds the containers in the order their categories are first met, and that
            // is the order in which they are rendered.
            var controlsByEdgeCategory = new List<SimplePageControl>();

            foreach (var client in edgeReplicationClients)
            {
                // Category and display name come only from the first (lowest-sorted) record of the
                // group, so an IP whose records carry different categories appears once, under the
                // first record's category.
                var row = client.First();

                // Records with no category fall back to this heading, which shares a table with
                // any real category spelled the same way, ignoring case.
                var category = row.InstanceCategory_Name ?? "Edge Nodes";
                if (!tablesByEdgeCategory.TryGetValue(category, out var table))
                {
                    // Each table is created once per category and placed in its container right
                    // away, so rows added to it in later iterations still render inside that
                    // container.
                    table = tablesByEdgeCategory[category] = new AhTable(
                        new AhTableHeaderRow("Instance name (IP)", "Replicated Feeds", "Status", ""));

                    controlsByEdgeCategory.Add(
                        new TitledContainer(
                            new TitledContainerHeading(
                                heading: category,
                                actions: AhControls.ToModalLink(new A(AddEdgeNodePage.BuildUrl(), "add node"))
                            ),
                            table
                        )
                    );
                }

                var name = row.IPAddress_Text;
                if (!string.IsNullOrEmpty(row.Client_Name))
                    name = $"{row.Client_Name} ({row.IPAddress_Text})";

                var feedCell = new AhTableCell();
                var statusCell = new AhTableCell();

                // Every record in the group adds one line to both cells, so each feed line sits
                // beside its own status line.
                foreach (var edge in client)
                {
                    feedCell.Controls.Add(new Div(new FeedLink(edge.Feed_Id)));

                    statusCell.Controls.Add(
                        new Div(
                            new InfoBlock(edge.LastConnection_Date)
                            {
                                BlockType = edge.Status_Text == "Complete" ? InfoBlockType.Success : edge.Error_Indicator ? InfoBlockType.Error : InfoBlockType.Information,
                                Solid = false
                            }
                        )
                    );
                }

                // The delete action is bound to the IP address, not to a record id, so it removes
                // every record in the group. RefreshOnClose reloads the page, which rebuilds the
                // tables and the license count.
                table.AddRow(
                    name,
                    feedCell,
                    statusCell,
                    new ActionButtonContainer(
                        new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<string>(DeleteNodeAsync, row.IPAddress_Text))
                        {
                            RefreshOnClose = true
                        }
                    )
                );
            }

            this.MainContent.Add(

                new SimpleAdministrationBanner(this.Title),


                new ContentContainer(
                    new HollowTabs(
                        new Tab("Feeds", ListFeedsPage.BuildUrl()),
                        new Tab("Connectors", ListConnectorsPage.BuildUrl()),
                        new Tab("Replication", ReplicationOverviewPage.BuildUrl()),
                        new Tab("Edge Nodes", BuildUrl(), active: true)
                    ),

                    new InfoBox(
                        InfoBoxType.Error,
                        new P("There are " + edgeReplicationClients.Count + " edge nodes connected to this server, but your license only allows " + LicensingInformation.MaxEdgeNodes + " nodes. ",
                            "Edge node replication is disabled until " + (edgeReplicationClients.Count - LicensingInformation.MaxEdgeNodes) + " nodes have been deleted from the table below."
                        )
                    )
                    {
                        // For example, with 7 IP groups and a limit of 5, the box reads "There are
                        // 7 … only allows 5" and "until 2 nodes have been deleted". It is shown
                        // only when the count is above the limit, so the difference shown is
                        // always positive.
                        Visible = edgeReplicationClients.Count > LicensingInformation.MaxEdgeNodes
                    },
                    new InfoBox(InfoBoxType.Information, new P("No edge nodes have connected to this instance."),
                        new ActionButtonContainer(
                            AhControls.ToModalLink(new ButtonLink(AddEdgeNodePage.BuildUrl(), "Add Node"))
                        )
                    )
                    {
                        // The empty-state box is built on every request but is shown only when no
                        // edge-node groups exist.
                        Visible = edgeReplicationClients.Count == 0
                    },
                    controlsByEdgeCategory
                )
            );
        }

        /// <summary>
        /// Loads all clients, keeps the edge-node records whose IP matches exactly, and deletes
        /// them one at a time by id. Non-edge records at the same IP are left in place. The
        /// license-violation notification for the current context is cleared afterwards, even when
        /// no record matched.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.AdminFeedReplication)]
        private static async Task DeleteNodeAsync(string ipAddress)
        {
            var clients = from c in await DB.ReplicationClients_GetClientsAsync()
                          where c.EdgeNode_Indicator && c.IPAddress_Text == ipAddress
                          select c;

            foreach (var c in clients)
                await DB.ReplicationClients_DeleteClientAsync(c.ReplicationClient_Id);

            Controls.Layout.NotificationBar.ClearLicenseViolationNotification(PrivobexHttpContext.Current);
        }

        /// <summary>
        /// This modal only shows guidance and a close button, and it writes nothing. Its link leads
        /// to the manual-entry modal.
        /// </summary>
        [PageTitle("Add Edge Node Instance")]
        [CanonicalUrl("/administration/edge-nodes/add")]
        [SecuredTaskRequired(ProGetSecuredTask.AdminFeedReplication)]
        [ModalPage]
        private sealed class AddEdgeNodePage : ProGetSimplePageBase
        {
            public static string BuildUrl() => BuildUrl<AddEdgeNodePage>();

            protected override void CreateChildControls()
            {
                this.MainContent.Add(
                    InfoBox.Info(
                        new P("ProGet Edge Nodes will be automatically added to this page once it connects to this instance. If you're not seeing the edge nodes that have connected, make sure that you've configured incoming replication and check the logs on the other instances."),
                        new P("If you want to test the UI, you can ", new A(AddManualEdgeNodePage.BuildUrl(), "manually add a connection"), " to simulate this.")
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
            }
        }

        /// <summary>
        /// Builds a test form whose postback writes one connection record from the entered values
        /// and then closes the modal.
        /// </summary>
        [PageTitle("Add Manual Connection Record")]
        [CanonicalUrl("/administration/edge-nodes/add/manual")]
        [SecuredTaskRequired(ProGetSecuredTask.AdminFeedReplication)]
        [ModalPage]
        private sealed class AddManualEdgeNodePage : ProGetSimplePageBase
        {
            public static string BuildUrl() => BuildUrl<AddManualEdgeNodePage>();

            protected override void CreateChildControls()
            {
                // Feeds with no group have a null FeedGroup_Id, and GetValueOrDefault turns that
                // into key 0, added next. When no groups exist at all, that key maps to null, so
                // the options render without optgroups. Otherwise ungrouped feeds appear under
                // "«no group»".
                var feedGroups = DB.FeedGroups_GetGroups().ToDictionary(g => g.FeedGroup_Id, g => g.FeedGroup_Name);
                feedGroups.Add(0, feedGroups.Count == 0 ? null : "«no group»");

                var ddlFeed = new Select(
                    FeedCache.GetFeeds(false).Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString()) { OptGroup = feedGroups[f.FeedGroup_Id.GetValueOrDefault()] })
                );

                var txtInstanceName = new AhTextInput { Required = true };
                // The IP defaults to the requesting client's address, and the user agent defaults
                // to the assembly version plus the OS description, so a submit with the defaults
                // looks like a connection from this machine.
                var txtIPAddress = new AhTextInput { Required = true, Value = this.Context.Request.GetClientIPAddress() };
                var txtUserAgent = new AhTextInput { Required = true, Value = $"ProGet/{typeof(ProGetConfig).Assembly.GetName().Version} ({Environment.OSVersion})" };
                var chkEdge = new AhCheckboxInput { LabelText = "Incoming instance is an Edge Node" };
                var txtCategory = new AhTextInput { Placeholder = "not set (only used for Edge Nodes)" };
                var txtSubcategory = new AhTextInput { Placeholder = "not set (only used for Edge Nodes)" };
                var chkError = new AhCheckboxInput { LabelText = "Incoming instance reported an error" };
                var txtErrorText = new AhTextInput();
                var txtLastEvent = new AhTextInput { Placeholder = "e.g. GET MyPackage.1.2.3" };

                // The error-text field is wrapped in Hideable and shown only while the error
                // checkbox is ticked, but its value is still read on submit.
                this.MainContent.Add(
                    InfoBox.Warning("The only reason to enter a manual connection record is to test the feature/UI. This will overwrite a replication record with the same IP or Instance Name."),
                    new SlimFormField("Feed replicated:", ddlFeed) { Category = "General" },
                    new SlimFormField("Incoming IP Address:", new Div(txtIPAddress), new Div(chkEdge)) { Category = "General" },
                    new SlimFormField("Instance name:", txtInstanceName) { Category = "General" },
                    new SlimFormField("Instance category:", txtCategory) { Category = "Advanced" },
                    new SlimFormField("Instance subcategory:", txtSubcategory) { Category = "Advanced" },
                    new SlimFormField("User agent:", txtUserAgent) { Category = "Advanced" },
                    new SlimFormField("Last event:", new Div(txtLastEvent), new Div(chkError)) { Category = "Advanced" },
                    new Hideable(new SlimFormField("Error text:", txtErrorText) { Category = "Advanced" }).Add(chkError.ShowIfChecked()),
                    new ActionButtonContainer(
                        new CloseModalButtonLink(),
                        new PostBackButtonLink("Add Manual Record", new Action(() =>
                        {
                           // Optional fields are trimmed, and empty results become null through
                           // NullIf. The IP, instance name and user agent are passed as entered,
                           // without trimming. The selected feed value is parsed to an int.
                           DB.ReplicationClients_CreateOrUpdateEntry(
                               AH.ParseInt(ddlFeed.SelectedValue),
                               txtIPAddress.Value,
                               txtInstanceName.Value,
                               txtUserAgent.Value,
                               chkEdge.Checked,
                               AH.NullIf(txtCategory.Value.Trim(), string.Empty),
                               AH.NullIf(txtSubcategory.Value.Trim(), string.Empty),
                               chkError.Checked,
                               AH.NullIf(txtErrorText.Value.Trim(), string.Empty),
                               AH.NullIf(txtLastEvent.Value.Trim(), string.Empty)
                           );

                           // The modal closes only after the write returns. If the database call
                           // throws, this line is never reached.
                           this.CloseModalWindow(true);
                        }))
                    )
                );
            }
        }
    }
}
