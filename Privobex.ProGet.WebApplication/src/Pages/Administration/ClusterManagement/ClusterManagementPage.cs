/*
 * Renders an admin-only page that lists each ProGet server in the cluster with its Web and Service
 * components, their heartbeat age, version, encryption-key check and messenger reachability.
 * Stored node records are loaded once, grouped by server name into one Web and one Service entry,
 * and flagged as warn or error by how old their heartbeats are. When the license is neither
 * Enterprise nor load-balanced-only, a fixed set of sample servers is shown instead. Service nodes
 * are pinged concurrently to find which messenger endpoints answer, and a nested modal page
 * explains what to do when one does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.ClusterManagement;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Messaging;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.ClientResources;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ClusterManagement;

/// <summary>
/// Only Administrator users can reach this page. It shows a two-row block per server, with a server
/// cell spanning a Web row and a Service row, plus a summary of the cluster features.
/// </summary>
[PageTitle("Cluster Management")]
[PageFree.CanonicalUrl("/administration/cluster")]
[SecuredTaskRequired(ProGetSecuredTask.Administrator)]
internal sealed class ClusterManagementPage : ProGetSimplePage
{
    /// <summary>
    /// Builds this page's URL through the argument provider, with no query arguments.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ClusterManagementPage>();

    protected override async Task CreateChildControlsAsync()
    {
        // The node records are loaded once and used twice: for the real server grouping and for
        // the heartbeat pings below. The pings go only to real service nodes, even when the table
        // shows sample data.
        var nodes = await DB.ClusterNodes_GetNodesAsync();
        bool isEnterpriseEdition = LicensingInformation.IsEnterpriseEdition;

        var fakeKey = new Privobex.ProGet.ClusterManagement.EncryptedValue { Value = [0xFE, 0xCE, 5, 0x10, 0] };
        var aesEncryptedValue = Persistence.SerializeToPersistedObjectXml(fakeKey);

        var applicationVersion = typeof(ProGetSimplePage).Assembly.GetName().Version.ToString();

        // Sample rows are used only when the edition is neither Enterprise nor load-balanced-only.
        // Otherwise records are grouped by Node_Name and typed by code "W" (Web) or "S" (Service).
        // Web warns if any of its records is older than one day. Service warns when all its
        // records are older than FailoverStaleTimer minutes, and errors when any is older than
        // three times that. For example, a timer of 5 gives warn after 5 minutes and error after
        // 15. All() over an empty set is true, so a server with no service record counts as
        // service-warn.
        var nodeSets = (!isEnterpriseEdition && !LicensingInformation.IsLoadBalancedOnlyEdition) ? // faked
        [
            new { ServerName = "fakesv1", WebNode = new { data = new ClusterNodes2 { Node_Name = "fakesv1", NodeType_Code = "W", LastUpdated_Date = DateTime.UtcNow.AddHours(-1), Live_Indicator = true }, config = new ClusterNodeConfiguration() { AesEncryptedValue = aesEncryptedValue, IpAddresses=["192.168.50.100"], DnsHostName= "fakesv1@cluster.example", ApplicationVersion = applicationVersion, Platform = "Windows Server 2022" } }, WebNodeInWarn = false, ServiceNode = new { data = new ClusterNodes2 { Node_Name = "fakesv1", NodeType_Code = "S", LastUpdated_Date = DateTime.UtcNow.AddHours(-1), Live_Indicator = true, Primary_Indicator = true}, config = new ClusterNodeConfiguration() { AesEncryptedValue = aesEncryptedValue, IpAddresses=["192.168.50.100"], DnsHostName= "fakesv1@cluster.example", ApplicationVersion = applicationVersion, Platform = "Windows Server 2022" } }, ServiceNodeInWarn = false, ServiceNodeInError = false },
            new { ServerName = "fakesv2", WebNode = new { data = new ClusterNodes2 { Node_Name = "fakesv2", NodeType_Code = "W", LastUpdated_Date = DateTime.UtcNow.AddHours(-1), Live_Indicator = true }, config = new ClusterNodeConfiguration() {IpAddresses=["192.168.50.101"], DnsHostName= "fakesv2@cluster.example", ApplicationVersion = "23.0.0.0", Platform = "Windows Server 2016" } }, WebNodeInWarn = false, ServiceNode = new { data = new ClusterNodes2 { Node_Name = "fakesv2", NodeType_Code = "S", LastUpdated_Date = DateTime.UtcNow.AddHours(-1), Live_Indicator = true, Primary_Indicator = false}, config = new ClusterNodeConfiguration() { IpAddresses=["192.168.50.101"], DnsHostName= "fakesv2@cluster.example", ApplicationVersion = "23.0.0.0", Platform = "Windows Server 2016" } }, ServiceNodeInWarn = false, ServiceNodeInError = false },
            new { ServerName = "fakesv3", WebNode = new { data = new ClusterNodes2 { Node_Name = "fakesv3", NodeType_Code = "W", LastUpdated_Date = DateTime.UtcNow.AddDays(-5), Live_Indicator = false }, config = new ClusterNodeConfiguration() {AesEncryptedValue = aesEncryptedValue, IpAddresses=["192.168.50.102"], DnsHostName= "fakesv3@cluster.example", ApplicationVersion = applicationVersion, Platform = "Windows Server 2022" } }, WebNodeInWarn = true, ServiceNode = new { data = new ClusterNodes2 { Node_Name = "fakesv3", NodeType_Code = "S", LastUpdated_Date = DateTime.UtcNow.AddDays(-5), Live_Indicator = false, Primary_Indicator = false}, config = new ClusterNodeConfiguration() {AesEncryptedValue = aesEncryptedValue, IpAddresses=["192.168.50.102"], DnsHostName= "fakesv3@cluster.example", ApplicationVersion = applicationVersion, Platform = "Windows Server 2022" } }, ServiceNodeInWarn = true, ServiceNodeInError = true }
        ]
            :
        nodes
        .Select(data => new { data, config = TryCreateConfig(data) })
        .GroupBy(s => s.data.Node_Name)
        .Select(
            g => new 
            {
                ServerName = g.Key,
                WebNode = g.FirstOrDefault(s => s.data.NodeType_Code == "W"),
                WebNodeInWarn = g.Any(s => s.data.NodeType_Code == "W" && s.data.LastUpdated_Date < DateTime.UtcNow.AddDays(-1)),

                ServiceNode = g.FirstOrDefault(s => s.data.NodeType_Code == "S"),
                ServiceNodeInWarn = g.Where(s => s.data.NodeType_Code == "S").All(s => s.data.LastUpdated_Date < DateTime.UtcNow.AddMinutes(-ProGetConfig.Service.FailoverStaleTimer)),
                ServiceNodeInError = g.Any(s => s.data.NodeType_Code == "S" && s.data.LastUpdated_Date < DateTime.UtcNow.AddMinutes(-ProGetConfig.Service.FailoverStaleTimer * 3))
            }
        )
        .ToList();

        // The four header columns are filled for each row pair by the server cell, the component
        // status cell, the health cell and the delete-button cell.
        var serverTable = new AhTable(
            new AhTableHeaderRow(
                "Server",
                "Component",
                "Health & Verification",
                ""
            )
        )
        {
            ID = "tblServers"
        };

        // try to figure out which nodes actually have the messenger endpoint open
        var availableEndpoints = await GetAvailableMessengerEndpointsAsync(nodes.Where(n => n.NodeType_Code == "S"));

        // Each server adds two table rows, unless it is removed by the automatic stale-record
        // deletion below.
        foreach (var node in nodeSets)
        {
            // The server-level details (platform, IP list) come from the Web component's
            // configuration, or from the Service component's when the Web one is missing or
            // unreadable.
            var nodeConfig = node.WebNode?.config ?? node.ServiceNode?.config;

            // With automatic deletion on, a server whose service heartbeat is past 3x the failover
            // timer and whose web part is stale or unreadable is removed from the database and not
            // shown; both records are deleted so no half-entry survives to the next load.
            if (ProGetConfig.Service.AutomaticallyDeleteStaleServerRecords && node.ServiceNodeInError && (node.WebNodeInWarn || node.WebNode?.config is null))
            {
                DB.ClusterNodes_DeleteNode(node.ServerName, "S");
                DB.ClusterNodes_DeleteNode(node.ServerName, "W");
                continue;
            }

            // The server name is wrapped in a warning block when either component is stale.
            var s1 = new AhTableCell(
                new Div(
                    (node.ServiceNodeInWarn || node.WebNodeInWarn) ? new B(Warn(node.ServerName)) : new B(node.ServerName)
                )
            )
            {
                // The two-row span lets the Service row start directly with its component cell, so
                // both rows line up under the same headers.
                Attributes =
                {
                    ["rowspan"] = "2"
                }
            };

            // A null configuration here means neither component has a configuration that
            // deserialized.
            if (nodeConfig is null)
            {
                s1.Controls.Add(Error("Unknown configuration"));
            }
            else
            {
                s1.Controls.Add(
                    new Div(new I(nodeConfig.Platform)),
                    new Ul(nodeConfig?.IpAddresses.Select(s => new Li(s)))
                );
            }

            // Both rows are added to the table before any cells go in. Cells are appended to them
            // afterward, in column order.
            var row1 = new AhTableRow(s1);
            var row2 = new AhTableRow { Style = "border-bottom: solid 1px black;" };
            serverTable.AddRow(row1);
            serverTable.AddRow(row2);

            // Web status: an error if no Web record exists, a warning if its heartbeat is over a
            // day old, otherwise informational.
            if (node.WebNode == null)
                row1.Cells.Add(new AhTableCell(Error("Web")));
            else if (node.WebNodeInWarn)
                row1.Cells.Add(new AhTableCell(Warn("Web")));
            else
                row1.Cells.Add(new AhTableCell(Info("Web")));

            // Service status: an error if the record is missing or past three times the failover
            // timer, a warning if past the timer, otherwise informational.
            if (node.ServiceNode == null || node.ServiceNodeInError)
                row2.Cells.Add(new AhTableCell(Error("Service")));
            else if (node.ServiceNodeInWarn)
                row2.Cells.Add(new AhTableCell(Warn("Service")));
            else
                row2.Cells.Add(new AhTableCell(Info("Service")));

            // Each component is paired with its own row, so the health cell and delete cell below
            // are built the same way for Web and Service.
            foreach (var (dr, tr) in new[] { (node.WebNode, row1), (node.ServiceNode, row2) })
            {
                var config = dr?.config;
                var actionCell = new AhTableCell();
                tr.Cells.Add(actionCell);

                // A record whose configuration failed to deserialize gets a different message from
                // a component that never registered.
                if (config == null)
                {
                    if (dr == null)
                        actionCell.Controls.Add(Error("Component not registered (unknown status)."));
                    else
                        actionCell.Controls.Add(Error("Error reading component configuration. Restart the component to resolve."));
                }
                else
                {
                    // This chooses the warn flag that matches the component's type. Reaching this
                    // branch means config is non-null, which implies dr is non-null too.
                    if (((dr?.data.NodeType_Code ?? "N") == "S" && node.ServiceNodeInWarn) || ((dr?.data.NodeType_Code ?? "N") == "W" && node.WebNodeInWarn) )
                    {
                        // For the Service component, the error flag (three times the timer)
                        // overrides the plain warning and marks the heartbeat as an error.
                        if (dr.data.NodeType_Code == "S" && node.ServiceNodeInError)
                            actionCell.Controls.Add(new Div(Error("Stale heartbeat: " + WUtil.FormatUtcDateTime(dr.data.LastUpdated_Date))));
                        else
                            actionCell.Controls.Add(new Div(Warn("Stale heartbeat: " + WUtil.FormatUtcDateTime(dr.data.LastUpdated_Date))));
                    }
                    else
                        actionCell.Controls.Add(new Div(Success("Recent heartbeat: " + WUtil.FormatUtcDateTime(dr.data.LastUpdated_Date))));

                    // The reported version is compared with ClusterNodeConfiguration.Current. Any
                    // mismatch is shown as a warning, not an error.
                    if (config.ApplicationVersion == ClusterNodeConfiguration.Current.ApplicationVersion)
                        actionCell.Controls.Add(new Div(Success("v" + config.ApplicationVersion)));
                    else
                        actionCell.Controls.Add(new Div(Warn("Unexpected version: v" + config.ApplicationVersion)));

                    // AesEncryptedValid is read from the node's configuration. A false value is
                    // shown as a key decryption failure.
                    if (config.AesEncryptedValid)
                        actionCell.Controls.Add(new Div(Success("Encryption key consistent")));
                    else
                        actionCell.Controls.Add(new Div(Error("Encryption key decryption failure")));

                    // Only Service components get the messenger line, because only service node
                    // ids were pinged.
                    if (dr.data.NodeType_Code == "S")
                    {
                        // This link opens the troubleshooting modal for this node, keyed by
                        // ClusterNode_Id.
                        var serviceMessengerTroubleshooting = new A(UnavailableServiceInfoPage.BuildUrl(dr.data.ClusterNode_Id), "[more info]");
                        serviceMessengerTroubleshooting.ToModalLink(autoOpen: true);

                        // The "custom address" link appears only when the node has a non-blank
                        // MessengerEndpointAddress_Text. Otherwise the success line shows just the
                        // text.
                        var customMessengerEndpointLink = new A(ConfigureNodeMessengerEndpointPage.BuildUrl(dr.data.ClusterNode_Id), "using a custom address")
                        {
                            Visible = !string.IsNullOrWhiteSpace(dr.data.MessengerEndpointAddress_Text)
                        };
                        customMessengerEndpointLink.ToModalLink(autoOpen: true);

                        // A node id is in the set only if its heartbeat message completed without
                        // throwing.
                        if (availableEndpoints.Contains(dr.data.ClusterNode_Id))
                        {
                            actionCell.Controls.Add(new Div(Success("Service messenger connected ", customMessengerEndpointLink)));
                        }
                        else
                        {
                            actionCell.Controls.Add(new Div(Info("Cannot connect to service messenger ", serviceMessengerTroubleshooting)));
                        }
                    }
                }


                // A component with no record gets an empty cell so the row keeps four columns.
                // Otherwise a delete button is added, passing the server name and type code to
                // DeleteNode, and the list refreshes when it closes.
                if (dr == null)
                    tr.Cells.Add(new AhTableCell());
                else
                    tr.Cells.Add(
                        new AhTableCell(
                            new ActionButtonContainer(
                                new SmallDeleteActionButton(
                                    ActionHandlerDirective.Create(DeleteNode, node.ServerName, dr.data.NodeType_Code)
                                )
                                {
                                    Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Administrator),
                                    RefreshOnClose = true,
                                    ConfirmationMessage = "Are you sure you want to delete this component information? This should only be done for inactive components that you've removed."
                                }
                            )
                        )
                    );
            }
        }



        // The info box is a warning on non-Enterprise editions, and the sample-data paragraph is
        // shown only then. Load balancing reads "Enabled" only when more than one server set is
        // listed. Automatic failover depends on HighAvailabilityMode and an Enterprise license.
        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(
                new InfoBox(
                type: isEnterpriseEdition ? InfoBoxType.Information : InfoBoxType.Warning,
                new P("ProGet can be configured as a server cluster, over any number of servers for both ", PrivobexDocsLink.HighAvailability("load-balancing and automatic failover"), " purposes. This page lists the components (i.e. Web or Service components of a ProGet server) that have self-registered in the ","cluster."),
                new P(new B("Load-balancing and automatic failover requires a ProGet Enterprise license. "),"The server information below contains sample data and should only be used for demonstration purposes only.")
                {
                    Visible = !isEnterpriseEdition
                }),
                new TitledContainer(
                    new TitledContainerHeading("Cluster Configuration", new A(ConfigureClusterPage.BuildUrl(), "configure").ToSecuredLink(ProGetSecuredTask.Administrator).ToModalLink()),
                    new AhTable(
                        new AhTableRow("Servers in cluster", nodeSets.Count),
                        new AhTableRow("Load balancing", (!LicensingInformation.IsLoadBalancedOnlyEdition && !isEnterpriseEdition) ? Warn("Feature Not Available (requires ProGet Enterprise)") : nodeSets.Count > 1 ? Success("Enabled") : Info("Available")),
                        new AhTableRow("Automatic failover", !LicensingInformation.IsEnterpriseEdition ? Warn("Feature Not Available (requires ProGet Enterprise)") : ProGetConfig.Service.HighAvailabilityMode ? Success("Enabled") : Info("Disabled"))
                    )
                    { ID = "tblClusterInfo" }
                ),
                new TitledContainer(new TitledContainerHeading("Servers in Cluster"), serverTable)
            )
        );
    }

    /// <summary>
    /// Adds the page's own stylesheet next to its markup.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/administration/clustermanagement/clustermanagementpage.cs.css"));
    }

    /// <summary>
    /// Returns null when Node_Configuration does not deserialize. That null is what produces the
    /// "Unknown configuration" and "Error reading component configuration" messages.
    /// </summary>
    private static Privobex.ProGet.ClusterManagement.ClusterNodeConfiguration? TryCreateConfig(Privobex.ProGet.Data.Tables.ClusterNodes2 node)
    {
        if (Persistence.TryDeserializeFromPersistedObjectXml(node.Node_Configuration, out ClusterNodeConfiguration? c))
            return c;
        else
            return null;
    }
    /// <summary>
    /// The status helpers below all build non-solid InfoBlocks that differ only in block type.
    /// </summary>
    private static InfoBlock Error(string text) => new InfoBlock(text) { BlockType = InfoBlockType.Error, Solid = false };
    private static InfoBlock Warn(string text) => new InfoBlock(text) { BlockType = InfoBlockType.Warning, Solid = false };
    private static InfoBlock Success(string text) => new InfoBlock(text) { BlockType = InfoBlockType.Success, Solid = false };
    /// <summary>
    /// This overload takes mixed content, so a link control can follow the text inside the block.
    /// The messenger lines use it.
    /// </summary>
    private static InfoBlock Success(params object[] content) => new InfoBlock(content) { BlockType = InfoBlockType.Success, Solid = false };
    private static InfoBlock Info(string text) => new InfoBlock(text) { BlockType = InfoBlockType.Information, Solid = false };
    private static InfoBlock Info(params object[] content) => new InfoBlock(content) { BlockType = InfoBlockType.Information, Solid = false };


    /// <summary>
    /// Returns the ids of the given service nodes that answered a heartbeat message.
    /// </summary>
    private static async Task<SortedSet<int>> GetAvailableMessengerEndpointsAsync(IEnumerable<ClusterNodes2> nodes)
    {
        // All ping tasks write into this one set, which is why each Add is done under a lock on
        // it.
        var available = new SortedSet<int>();

        {
            // Heartbeats go to every node at once, and the method waits for all of them. A node
            // that throws for any reason is simply left out of the set, so one unreachable node
            // cannot fail the page.
            await Task.WhenAll(
                nodes.Select(
                    async node =>
                    {
                        try
                        {
                            // The id is added only after the response arrives. A call that fails
                            // never reaches the Add.
                            await ProGetServiceMessenger.SendMessageWithResponseAsync(node.ClusterNode_Id, new HeartbeatMessage()).ConfigureAwait(false);
                            lock (available)
                                available.Add(node.ClusterNode_Id);
                        }
                        catch { }
                    }
                )
            ).ConfigureAwait(false);
        }

        // The set is returned only after every ping has finished or failed.
        return available;
    }

    /// <summary>
    /// This is the AJAX target of the delete buttons. It removes one component record, identified
    /// by server name and type code, and it also requires the Administrator task.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.Administrator)]
    private static void DeleteNode(string serverName, string nodeType) => DB.ClusterNodes_DeleteNode(serverName, nodeType);

    /// <summary>
    /// A modal page, admin-only, that explains an unreachable service messenger for one node.
    /// </summary>
    [PageFree.CanonicalUrl("/administration/cluster/uninclused-service")]
    [SecuredTaskRequired(ProGetSecuredTask.Administrator)]
    [PageFree.ModalPage]
    public sealed class UnavailableServiceInfoPage : ProGetSimplePage
    {

        /// <summary>
        /// Bound from the query string, which BuildUrl writes under the property's own name.
        /// </summary>
        [QueryStringArgument]
        public int ClusterNodeId { get; set; }

        /// <summary>
        /// Puts the node id into the URL as the ClusterNodeId argument.
        /// </summary>
        public static string BuildUrl(int clusterNodeId) => HttpArgumentProvider.BuildUrl<UnavailableServiceInfoPage>(Arg(nameof(ClusterNodeId), clusterNodeId));

        protected override void CreateChildControls()
        {
            // Only service-type records are searched. An id that matches none leaves node null,
            // and the general help is shown.
            var node = DB.ClusterNodes_GetNodes("S").FirstOrDefault(n => n.ClusterNode_Id == this.ClusterNodeId);

            // A node with a custom messenger address set is sent straight to the endpoint
            // configuration page instead of this help.
            if (!string.IsNullOrWhiteSpace(node?.MessengerEndpointAddress_Text))
            {
                Context.Response.Redirect(ConfigureNodeMessengerEndpointPage.BuildUrl(this.ClusterNodeId));
                return;
            }


            // The help box is followed by three buttons: "Advanced" opens the endpoint
            // configuration for the same node, Reconnect closes the modal, and the last one closes
            // it as well.
            this.MainContent.Add(
                new CuteInfoBox(
                    "Cannot Connect to Service Messenger", 
                    new SimplePageControl(
                        new P("The service messenger is a nonessential component that improves the user experience of ProGet by displaying real-time information from service nodes. When it's not available, information in the Web UI may be delayed by a few seconds to a minute."),
                        new P("To get the messenger working, restart the ProGet service on the server node you clicked on",
                        "and finally click the Reconnect button below.")
                    ),
                     imageName: "shrug.svg"
                )
                {
                    // The box uses the warning style.
                    BoxType = InfoBoxType.Warning
                },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(
                            ConfigureNodeMessengerEndpointPage.BuildUrl(this.ClusterNodeId), "Advanced"
                        )
                        {
                            Color = ButtonColor.Teal,
                            Solid = true
                        }
                    ),
                    new PostBackButtonLink(
                        "Reconnect Service Messenger",
                        async () =>
                        {
                            // Closing with a parent refresh reloads the list so the new connection state is
                            // shown.
                            this.CloseModalWindow(refreshParent: true);
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
