/*
 * Lists package indexing errors in an admin table. Each message links to the entry modal, and rows
 * can also carry an ignore link. The Clear All Errors postback calls the clear procedure and
 * redirects back here, so the list is fetched again. The ignore link does not post back. It points
 * at a URL from DynamicHttpHandling for the static IgnoreError handler, carrying feed id and file
 * name in its query string. That handler calls the ignore procedure and redirects to this page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs
{
    [SecuredTaskRequired(SecuredTask.Admin_Configure)]
    [PageTitle("Package Indexing Errors")]
    [CanonicalUrl("/administration/indexing-error-log")]
    internal sealed class IndexingErrorLogPage : ProGetPageBase
    {
        public static string BuildUrl()
        {
            return BuildBaseUrl<IndexingErrorLogPage>();
        }

        protected override void CreateChildControls()
        {
            // The list query and the clear procedure below are both called with the same "N"
            // argument; the other arguments pass through as they stand.
            var errors = StoredProcs.PackageIndexingErrors_GetIndexingErrors(null, "N", null, 1000).Enumerate();

            // Five header cells, the last one blank above the ignore-link column; the empty-list
            // message below spans these five columns.
            var table = new StyledTable(
                new StyledTableHeaderRow(
                    "Feed",
                    "Package",
                    "Message",
                    "Date",
                    new StyledTableHeaderCell()
                )
            );

            var clearButton = new PostBackButtonLink { InnerText = "Clear All Errors" };
            clearButton.Click += (s, e) =>
            {
                StoredProcs.PackageIndexingErrors_ClearIndexingErrors("N").Execute();
                // Redirecting instead of re-rendering matters because the table was filled before
                // this click handler ran and would still show the cleared rows; a browser refresh
                // then does not repost the clear.
                this.RedirectAndCompleteRequest(IndexingErrorLogPage.BuildUrl());
            };

            foreach (var error in errors)
            {
                table.Rows.Add(
                    new StyledTableRow(
                        error.Feed_Name,
                        error.PackageFile_Name,
                        new ModalHyperLink
                        {
                            Text = error.ErrorMessage_Text ?? "none",
                            NavigateUrl = IndexingErrorEntryPage.BuildUrl(error.Feed_Id, error.PackageFile_Name),
                            RefreshOnClose = false,
                            ModalWidth = 700
                        },
                        error.Occurrence_Date.ToLocalTime(),
                        new StyledTableCell(
                            new A("[ignore]")
                            {
                                Visible = error.IgnorePackage_Indicator == "N",
                                Href = DynamicHttpHandling.GetProcessRequestDelegateUrl(IgnoreError) +
                                "?feedId=" + error.Feed_Id + 
                                "&packageFileName=" + Uri.EscapeDataString(error.PackageFile_Name)
                            }
                        )
                    )
                );
            }

            // A count of 1 means only the header row exists, i.e. the query returned no errors.
            if (table.Rows.Count == 1)
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no indexing errors to display.") { ColumnSpan = 5 }));

            this.MainContent.Add(
                new Breadcrumb(System.Tuple.Create("Administration", AdministrationOverviewPage.BuildUrl()), System.Tuple.Create("Indexing Errors", string.Empty)),
                new PageHeading { Title = this.Title, Description = "Errors that have occurred trying to index packages." },
                table,
                new ActionButtonContainer(clearButton)
            );
        }

        /// <summary>
        /// Runs outside the page lifecycle through the delegate URL built for each ignore link, so
        /// it reads its arguments straight from the query string. int.Parse throws when feedId is
        /// missing or not an integer.
        /// </summary>
        private static void IgnoreError(HttpContext context)
        {
            int feedId = int.Parse(context.Request.QueryString["feedId"]);
            string fileName = context.Request.QueryString["packageFileName"];

            StoredProcs.PackageIndexingErrors_IgnoreIndexingError(feedId, fileName).Execute();
            context.Response.RedirectAndCompleteRequest(BuildUrl());
        }
    }
}
