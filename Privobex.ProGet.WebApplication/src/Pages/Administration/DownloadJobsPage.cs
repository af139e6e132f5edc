/*
 * Shows connector download jobs in a table that reloads itself in the browser. CreateChildControls
 * adds a breadcrumb, a heading and an AjaxBlock whose callback renders the table from GetTable.
 * PartialRender renders the same table, so every render builds it anew from a fresh query. Rows
 * that can still be cancelled get a button that calls the CancelJob ajax method. CancelJob sets
 * the status to Canceled through FeedDownloadJobs_UpdateJob.
 */
using System;
using System.Linq;
using System.Web.UI;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration
{
    [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
    [CanonicalUrl("/administration/download-jobs")]
    [PageTitle("Connector Download Jobs")]
    internal sealed class DownloadJobsPage : ProGetPageBase
    {
        public static string BuildUrl() => BuildBaseUrl<DownloadJobsPage>();

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new Breadcrumb(
                    Tuple.Create("Administration", AdministrationOverviewPage.BuildUrl()),
                    Tuple.Create("Feeds", FeedsOverviewPage.BuildUrl()),
                    Tuple.Create("Download Jobs", "")
                ),
                new PageHeading
                {
                    Title = this.Title,
                    Description = "Current and past connector download jobs"
                },
                new AjaxBlock(r => GetTable().RenderControl(new HtmlTextWriter(r.Response.Output)))
                {
                    // The interval is in milliseconds, so the job list is queried again and
                    // redrawn every five seconds.
                    RefreshInterval = 5000,
                    ShowOriginalContentOnRefresh = false
                }
            );

            this.IncludeClientResource(PrivobexLibCR.inedojq_actionhyperlink);
        }

        /// <summary>
        /// Each call runs the job query itself, so the returned table reflects the job state at
        /// that moment.
        /// </summary>
        private static StyledTable GetTable()
        {
            // The table variable must exist before the rows are built, because each row's cancel
            // button names it in UpdateOnClose. The blank sixth header is the column for that
            // button.
            var tblFeeds = new StyledTable { ID = "tblFeeds" }
                .AddHeaderRow()
                .AddHeaderCell("Status")
                .AddHeaderCell("Feed")
                .AddHeaderCell("Connector")
                .AddHeaderCell("Started")
                .AddHeaderCell("Finished")
                .AddHeaderCell("");

            // Builds one row per job returned by FeedDownloadJobs_GetJobs(null), with cells in the
            // header order. Canceled and Failed both show the failed icon, and an unlisted status
            // code falls through to Disabled. The " (x of y)" count, e.g. " (3 of 10)" for 3 of 10
            // packages received, is visible only while the job is InProgress. Finished shows "-"
            // while Completed_Date is null. The connector link opens Connector_Url in a new
            // window. The cancel button is hidden for Canceled, Failed and Succeeded jobs and
            // binds the row's Connector_Id as CancelJob's argument.
            tblFeeds.Rows.AddRange(
                (from j in StoredProcs.FeedDownloadJobs_GetJobs(null).Execute()
                 select (StyledTableRow)new StyledTableRow(
                     new StyledTableCell(
                         new StatusImg
                         {
                             Status = j.JobStatus_Code == JobStatus.Canceled ? StatusType.Failed
                                        : j.JobStatus_Code == JobStatus.Failed ? StatusType.Failed
                                        : j.JobStatus_Code == JobStatus.InProgress ? StatusType.InProgress
                                        : j.JobStatus_Code == JobStatus.Pending ? StatusType.Pending
                                        : j.JobStatus_Code == JobStatus.Succeeded ? StatusType.Running
                                        : StatusType.Disabled,
                             Alt = j.JobStatus_Code
                         },
                         new LiteralControl(" " + DataDomain<JobStatus>.GetName(j.JobStatus_Code)),
                         new LiteralControl(string.Format(" ({0} of {1})", j.PackagesReceived_Count, j.Package_Count))
                         {
                             Visible = (j.JobStatus_Code == JobStatus.InProgress)
                         }
                     ),
                     new StyledTableCell(
                         new A(j.Feed_Name) { Href = EditFeedPage.BuildUrl(j.Feed_Id) }
                     ),
                     new StyledTableCell(
                         new A(j.Connector_Name) { Href = j.Connector_Url, Target = "_blank" }
                     ),
                     new StyledTableCell(j.Start_Date.ToLocalTime().ToString()),
                     new StyledTableCell(j.Completed_Date.HasValue ? j.Completed_Date.Value.ToLocalTime().ToString() : "-"),
                     new StyledTableCell(
                         new ActionButtonLink
                         {
                             CssClass = "small-delete-button",
                             ConfirmationMessage = "Are you sure you want to cancel this job?",
                             Text = "",
                             ActionHandler = ActionHandlerDirective.Create<int>(CancelJob, j.Connector_Id),
                             UpdateOnClose = tblFeeds,
                             Visible = (j.JobStatus_Code != JobStatus.Canceled)
                                        && (j.JobStatus_Code != JobStatus.Failed)
                                        && (j.JobStatus_Code != JobStatus.Succeeded)
                         }
                     )
                 )
                ).ToArray()
            );

            return tblFeeds;
        }

        /// <summary>
        /// The data argument is ignored; a partial render always rebuilds the whole table.
        /// </summary>
        protected override void PartialRender(HtmlTextWriter writer, string data) => GetTable().RenderControl(writer);

        /// <summary>
        /// Carries the same Admin_ManageConnectors requirement as the page. It passes null for the
        /// two middle arguments and Canceled as the status.
        /// </summary>
        [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
        [AjaxMethod]
        private static void CancelJob(int cid) => StoredProcs.FeedDownloadJobs_UpdateJob(cid, null, null, JobStatus.Canceled).Execute();
    }
}
