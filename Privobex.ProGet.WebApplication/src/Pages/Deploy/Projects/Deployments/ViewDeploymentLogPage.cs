/*
 * Shows one deployment's details and its log as an HTML page, then hands a browser script the URL
 * of GetDeploymentData and the starting sequence number so the page can fetch newer entries later.
 * The first render and each later request both call Deployments_GetDeploymentLogEntries. The only
 * state between the two is the sequence number the script sends back. Each response returns the
 * next number to send, so every entry is delivered once.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.NuGet.Feeds;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages.Details;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.WebResources;
using Privobex.ProGet.Data;
using Privobex.PrivobexLib.Util;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects.Deployments
{
    [CanonicalUrl("/projects/deployment-log")]
    [SecuredTaskRequired(SecuredTask.Projects_ViewDeployment)]
    internal sealed class ViewDeploymentLogPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int DeploymentId
        {
            get;
            set;
        }

        public static string BuildUrl(int deploymentId)
        {
            return BuildBaseUrl<ViewDeploymentLogPage>(Arg("DeploymentId", deploymentId));
        }

        protected override void CreateChildControls()
        {
            // Without a sequence number, the stored procedure is called with only the deployment
            // id, and every entry it returns is rendered. If the id matches no deployment, First
            // throws on the next line.
            var info = Data.StoredProcs.Deployments_GetDeploymentLogEntries(DeploymentId).Execute();
            var deployment = info.Deployments_Extended.First();

            this.Title = string.Format("Deploy {0} {1} to {2}", deployment.Project_Name, deployment.Release_Number, deployment.Environment_Name);

            // Start time shows "N/A" only while the status is Pending. End time, below, shows
            // "N/A" whenever no end date is stored.
            var ctlStartTime = new Span(
                deployment.DeploymentStatus_Code == DeploymentStatus.Pending ? (object)"N/A" : deployment.DeploymentStart_Date.ToLocalTime()
            );

            var ctlEndTime = new Span(
                deployment.DeploymentEnd_Date == null ? (object)"N/A" : deployment.DeploymentEnd_Date.Value.ToLocalTime()
            );

            // Maps Succeeded to Completed, Failed to Failed and InProgress to Running. Pending and
            // any other code fall through to Queued. The status name text is shown beside the
            // icon.
            var ctlStatus = new Span(
                new StatusImg { Status =  deployment.DeploymentStatus_Code == DeploymentStatus.Succeeded ? StatusType.Completed :
                                        deployment.DeploymentStatus_Code == DeploymentStatus.Failed ? StatusType.Failed :
                                        deployment.DeploymentStatus_Code == DeploymentStatus.InProgress ? StatusType.Running : 
                                        StatusType.Queued },
                new LiteralControl("&nbsp;"),
                new Span(DataDomain<Data.Domains.DeploymentStatus>.GetName(deployment.DeploymentStatus_Code))
            );

            var tblDeploymentDetails = new StyledTable(
                new StyledTableHeaderRow(new StyledTableHeaderCell("Deployment Details") { ColumnSpan = 2 }),
                new StyledTableRow (new B("Created"), string.Format("{0} by {1}", deployment.CreatedOn_Date.ToLocalTime(), deployment.CreatedBy_User_Name)),
                new StyledTableRow(new B("Started"), ctlStartTime),
                new StyledTableRow(new B("Completed"), ctlEndTime),
                new StyledTableRow(new B("Status"), ctlStatus)
            );

            // Each log entry is stored as bytes and decoded as UTF-8 into its own span. The style
            // block written at the end of this method makes each span a block, so each entry
            // starts on a new line.
            var txtLogEntries = new Div(info.DeploymentLogEntries
                .Select(e => new Span(Encoding.UTF8.GetString(e.LogEntry_Text))
            )) {
                Style = "font-family: 'Consolas'; overflow-y: scroll; height: 300px; font-size: 8pt; white-space: pre-wrap; word-wrap: break-word; word-break: break-all;"
            };

            var tblLogEntries = new StyledTable(
                new StyledTableHeaderRow("Log Entries"),
                new StyledTableRow(txtLogEntries)
            );

            // The last crumb has an empty URL, unlike the feed, project and release crumbs before
            // it.
            var crumbs = new Breadcrumb();
            crumbs.AddLink(deployment.Feed_Name + " Feed", 
                BrowseFeedPage.BuildUrl(deployment.Feed_Name));
            crumbs.AddLink(deployment.Project_Name,
                DetailsPageBase.BuildUrl(deployment.Feed_Name, deployment.Project_Name));
            crumbs.AddLink(deployment.Release_Number,
                DetailsPageBase.BuildUrl(deployment.Feed_Name, deployment.Project_Name, deployment.Release_Number));
            crumbs.AddLink("Deployment #" + deployment.Deployment_Id, string.Empty);

            this.MainContent.Add(crumbs, tblDeploymentDetails, tblLogEntries);

            var script = new JavascriptResource {
                ResourcePath = "~/resources/scripts/proget_viewdeployment.js"
            };
            script.CompatibleVersions.Add(PrivobexLibCR.Versions.jq171);
            this.IncludeClientResource(script);

            // Writes a document-ready call to proget_viewdeployment with one JSON object: the
            // handler URL, the client ids of the log, status and time elements, and the current
            // state.
            this.AdditionalHeadContent.Add(
                new RenderJQueryDocReadyDelegator(w =>
                {
                    w.Write("proget_viewdeployment(");
                    JavaScript.WriteJson(
                        (System.IO.TextWriter)w,
                        new
                        {
                            getDataUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(GetDeploymentData),
                            txtLogEntries = txtLogEntries.ClientID,
                            txtStatus = ctlStatus.ClientID,
                            txtStartTime = ctlStartTime.ClientID,
                            txtEndTime = ctlEndTime.ClientID,
                            deploymentId = deployment.Deployment_Id,
                            continueSequenceNumber = info.DeploymentLogEntries.Select(e => (int?)(e.LogEntry_Sequence + 1)).LastOrDefault(),
                            deploymentStatus = deployment.DeploymentStatus_Code
                        }
                    );
                    w.Write(");");
                }),
                new RenderDelegator(w => {
                    w.Write("<style type=\"text/css\">");
                    w.Write("#{0} span {{ display: block; }}", txtLogEntries.ClientID);
                    w.Write("</style>");
                })
            );
        }

        [WriteExceptionsAsText]
        private static void GetDeploymentData(HttpContext context)
        {
            var deploymentId = int.Parse(context.Request.QueryString["deploymentId"]);
            var sequenceNumber = Int.ParseN(context.Request.QueryString["sequenceNumber"] ?? string.Empty);

            var info = Data.StoredProcs.Deployments_GetDeploymentLogEntries(deploymentId, sequenceNumber).Execute();
            var deployment = info.Deployments_Extended.First();

            context.Response.ContentType = "application/json";
            JavaScript.WriteJson(
                context.Response.Output,
                new
                {
                    status = new
                    {
                        deploymentStatus = deployment.DeploymentStatus_Code,
                        continueSequenceNumber = info.DeploymentLogEntries.Select(e => (int?)(e.LogEntry_Sequence + 1)).LastOrDefault() ?? sequenceNumber,
                        startTime = deployment.DeploymentStart_Date.ToLocalTime().ToString(),
                        endTime = deployment.DeploymentEnd_Date.HasValue ? deployment.DeploymentEnd_Date.Value.ToLocalTime().ToString() : null
                    },
                    logEntries = info.DeploymentLogEntries.Select(e => Encoding.UTF8.GetString(e.LogEntry_Text))
                }
            );
        }
    }
}
