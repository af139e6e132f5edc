/*
 * Renders the detail view for one server, picked by the ServerId query argument. It looks the
 * server up through a stored procedure and redirects to the environments overview when nothing is
 * found. Otherwise it asks the remote service for the server's live status and builds a two-column
 * layout. The left column holds a details table with delete and edit buttons, and the right column
 * lists recent deployments, all beneath a breadcrumb. Private helpers turn deployment codes and
 * remote status into status icons and text, and join lists for display.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Remoting;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Deploy.Projects.Deployments;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages.Details;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Environments
{
    [PageTitle("Servers")]
    [CanonicalUrl("/server")]
    internal sealed class ServerDetailsPage : ProGetPageBase
    {
        /// <summary>
        /// Bound from the query string, so this value can be set from the request URL when the page
        /// loads.
        /// </summary>
        [QueryStringArgument]
        public int ServerId { get; set; }

        /// <summary>
        /// Produces this page's base URL with ServerId as its query argument, which is how the
        /// property above gets its value.
        /// </summary>
        public static string BuildUrl(int serverId)
        {
            return PageBase.BuildBaseUrl<ServerDetailsPage>(Arg("ServerId", serverId));
        }

        protected override void CreateChildControls()
        {
            // One execution returns several result sets: the server rows, its environments and its
            // tags, all used below.
            var serverResult = StoredProcs
                .Servers_GetServer(this.ServerId)
                .Execute();

            var server = serverResult.Servers.FirstOrDefault();
            // An unknown id gives no rows, so the page redirects and returns before building any
            // controls.
            if (server == null)
            {
                RedirectAndCompleteRequest(EnvironmentsOverviewPage.BuildUrl());
                return;
            }

            // The status may be null; both status helpers treat null as an unknown or pending
            // state rather than failing.
            var status = WUtil.Service.GetServerStatus(server.Server_Id);

            // The layout is created first because the Edit Details button names it in
            // UpdateOnClose.
            var layout = new TwoColumnContainer();

            // An empty or null bin path is shown as a fixed default path instead of a blank cell.
            var detailTable = new StyledTable(
                new StyledTableHeaderRow("Server Details", ""),
                new StyledTableRow(new B("Name"), server.Server_Name),
                new StyledTableRow(new B("Environments"), CommaSeparate(serverResult.EnvironmentServers_Extended, es => es.Environment_Name)),
                new StyledTableRow(new B("Tags"), CommaSeparate(serverResult.ServerTargets, si => si.Server_Target)),
                new StyledTableRow(new B("Network Address"), server.Server_Address),
                new StyledTableRow(new B("Port"), server.Server_Port),
                new StyledTableRow(new B("User Name"), server.UserName_Text),
                new StyledTableRow(new B("Chocolatey Bin Path"), !string.IsNullOrEmpty(server.ChocolateyBin_Path) ? server.ChocolateyBin_Path : @"C:\Chocolatey\bin"),
                new StyledTableRow(new B("Status"), new Div(new StatusImg { Status = GetStatusType(status) }, " ", GetStatusDescription(status))),
                new StyledTableRow(
                    "",
                    new ActionButtonContainer(
                        new Web.Controls.ButtonLinks.OpenModalButtonLink
                        {
                            InnerText = "Delete Server",
                            Href = DeleteServerPage.BuildUrl(this.ServerId),
                            Class = "buttonMinor",
                            ModalHeight = 350
                        },
                        new Web.Controls.ButtonLinks.OpenModalButtonLink
                        {
                            InnerText = "Edit Details",
                            Href = CreateOrUpdateServerPage.BuildUrl(serverId: this.ServerId),
                            UpdateOnClose = layout,
                            ModalWidth = 675,
                            ModalHeight = 620
                        }
                    )
                )
            );

            // The header has four cells so it lines up with the four cells of each deployment row.
            var deploymentsTable = new StyledTable(
                new StyledTableHeaderRow("Recent Deployments", "", "", "")
            );

            var deploymentsResult = StoredProcs.Deployments_GetDeploymentsByServer(this.ServerId, 15).Execute();
            if (!deploymentsResult.Any())
            {
                // The placeholder row is padded with three empty cells so it still spans the four
                // columns.
                deploymentsTable.Rows.Add(new StyledTableRow("There are no recent deployments to this server.", "", "", ""));
            }
            else
            {
                foreach (var deployment in deploymentsResult)
                {
                    // Each row shows a status icon with a project link, a release link to the
                    // package details page, the environment name, and the local start time linking
                    // to the deployment log.
                    deploymentsTable.Rows.Add(
                        new StyledTableRow(
                            new Div(
                                GetStatusImg(deployment.DeploymentStatus_Code),
                                " ",
                                new A(deployment.Project_Name) { Href = ProjectTemplateDetailsPage.BuildUrl(deployment.Project_Id) }
                            ),
                            new A(deployment.Release_Number) { Href = DetailsPageBase.BuildUrl(deployment.Feed_Name, deployment.Project_Name, deployment.Release_Number) },
                            deployment.Environment_Name,
                            new A(deployment.DeploymentStart_Date.ToLocalTime()) { Href = ViewDeploymentLogPage.BuildUrl(deployment.Deployment_Id) }
                        )
                    );
                }
            }

            layout.LeftContent.Add(detailTable);
            layout.RightContent.Add(deploymentsTable);

            // The breadcrumb's last entry has an empty URL, marking the current page.
            this.MainContent.Add(
                new Breadcrumb(
                    Tuple.Create("Environments", EnvironmentsOverviewPage.BuildUrl()),
                    Tuple.Create("Server Details", "")
                ),
                layout
            );
        }

        /// <summary>
        /// Any status code other than failed, in progress or succeeded falls through to
        /// NotApplicable.
        /// </summary>
        private static StatusImg GetStatusImg(string deploymentStatus)
        {
            StatusType type =
                (deploymentStatus == Domains.DeploymentStatus.Failed) ? StatusType.Failed
                : (deploymentStatus == Domains.DeploymentStatus.InProgress) ? StatusType.Loading
                : (deploymentStatus == Domains.DeploymentStatus.Succeeded) ? StatusType.Success
                : StatusType.NotApplicable;

            return new StatusImg { Status = type };
        }

        /// <summary>
        /// The checks run in a fixed order, so a status that is both busy and faulted is shown as
        /// Loading.
        /// </summary>
        private static StatusType GetStatusType(RemoteServerStatus status)
        {
            if (status == null)
                return StatusType.Pending;

            if (status.IsBusy)
                return StatusType.Loading;
            else if (status.IsFaulted)
                return StatusType.Failed;
            else if (status.IsOK)
                return StatusType.Success;
            else
                return StatusType.NotApplicable;
        }
        /// <summary>
        /// Follows the same order as GetStatusType so the text matches the icon; a busy server
        /// shows its own message when it has one.
        /// </summary>
        private static string GetStatusDescription(RemoteServerStatus status)
        {
            if (status == null)
                return "Unknown";

            if (status.IsBusy)
                return status.Message ?? "Busy";
            else if (status.IsFaulted)
                return "Error";
            else if (status.IsOK)
                return "OK";
            else
                return "Unknown";
        }

        /// <summary>
        /// A null or empty list shows "-"; otherwise, for example, tags "web" and "db" become "web,
        /// db".
        /// </summary>
        private static string CommaSeparate<T>(System.Collections.Generic.IEnumerable<T> items, Func<T, string> selector)
        {
            if (items == null || !items.Any())
                return "-";

            return string.Join(", ", items.Select(selector));
        }
    }
}
