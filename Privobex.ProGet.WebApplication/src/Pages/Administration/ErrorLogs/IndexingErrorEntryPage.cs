/*
 * Shows one package indexing error in a modal window and lets an administrator delete it. The
 * error is identified by the feed id and package file name in the query string, which the error
 * list page builds through BuildUrl. CreateChildControls loads that error and lays out its fields
 * in a two-column table. It also wires a Delete postback that removes the record and closes the
 * modal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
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
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs
{
    [SecuredTaskRequired(SecuredTask.Admin_Configure)]
    [PageTitle("Package Indexing Error")]
    [CanonicalUrl("/administration/indexing-error-log/entry")]
    [ModalPage(Width = 775, Height = 500)]
    internal sealed class IndexingErrorEntryPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string PackageFileName { get; set; }

        /// <summary>
        /// Both arguments are needed: CreateChildControls uses the same feed id and file name pair
        /// to look up the error and to delete it.
        /// </summary>
        public static string BuildUrl(int feedId, string packageFileName)
        {
            return BuildBaseUrl<IndexingErrorEntryPage>(
                Arg("FeedId", feedId),
                Arg("PackageFileName", packageFileName)
            );
        }

        protected override void CreateChildControls()
        {
            // First throws when the procedure returns no row, so a link to an error that was
            // already deleted or cleared fails here instead of rendering an empty table.
            var error = StoredProcs.PackageIndexingErrors_GetIndexingError(this.FeedId, this.PackageFileName).Execute().First();

            var deleteButton = new PostBackButtonLink { InnerText = "Delete" };
            deleteButton.Click += (s, e) =>
            {
                // On postback this method has already rebuilt the table from the row before the
                // click handler runs, so the delete comes after the lookup.
                StoredProcs.PackageIndexingErrors_DeleteIndexingError(this.FeedId, this.PackageFileName).Execute();
                this.CloseModalWindow(true);
            };

            this.MainContent.Add(
                new StyledTable(
                    new StyledTableHeaderRow(new StyledTableHeaderCell(this.Title) { ColumnSpan = 2 }),
                    new StyledTableRow(new B("Feed"), error.Feed_Name),
                    new StyledTableRow(new B("Package"), error.PackageFile_Name),
                    new StyledTableRow(new B("Message"), error.ErrorMessage_Text),
                    new StyledTableRow(new B("Date"), error.Occurrence_Date.ToLocalTime()),
                    new StyledTableRow(new B("Stack Trace"), new HtmlEncodedLiteral(Encoding.UTF8.GetString(error.StackTrace_Bytes)))
                ),
                new ActionButtonContainer(
                    deleteButton,
                    new CloseModalButtonLink { InnerText = "Close" }
                )
            );
        }
    }
}
