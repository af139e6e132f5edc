/*
 * Deletes several issues of one release after confirmation. The release comes from the
 * ProjectReleaseId query-string argument. A client-side script copies the issue sequence numbers
 * selected in the parent window's 'issues' table into a hidden input and puts their count in the
 * heading. On postback, each comma-separated entry that parses as an integer is deleted for that
 * release, and then the modal closes.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases
{
    [ModalPage]
    [PageTitle("Bulk Delete Issues")]
    [CanonicalUrl("/projects/releases/issues/bulk-delete")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedPackages)]
    internal sealed class BulkDeleteIssuesPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int ProjectReleaseId { get; set; }

        public static string BuildUrl(int projectReleaseId) => HttpArgumentProvider.BuildUrl<BulkDeleteIssuesPage>(Arg(nameof(ProjectReleaseId), projectReleaseId));
        protected override void CreateChildControls()
        {
            // Holds issue sequence numbers rather than standalone ids; each delete below pairs
            // them with ProjectReleaseId.
            var hdnIssueSequences = new AhHiddenInput { ID = "ids" };

            #region client-side script
            HeadContent.Add(
                new JavascriptBlock("$(function(){" +
                   "var ids = parent.AhTable.GetValues('issues');" +
                   "if (ids.length) {" +
                        "$('#message').html('Are you sure you want to delete ' + ids.length + ' issues?');" +
                        "$('#ids').val(ids);" +
                   "}" +
                "});")
            );
            #endregion

            var delete = new PostBackButtonLink("Delete Issues",
                async () =>
                {
                    // Non-numeric entries are skipped. If no issue was selected, the empty value
                    // parses to nothing, so no delete runs, yet the modal still closes.
                    foreach (var textIssueSeq in hdnIssueSequences.Value.Split(','))
                    {
                        if (int.TryParse(textIssueSeq, out int sequence))
                        {
                            await DB.Projects_DeleteReleaseIssueAsync(ProjectReleaseId, sequence);
                        }
                    }

                    CloseModalWindow(true);
                }
            );

            AhControls.Add(MainContent,
                hdnIssueSequences,
                InfoBox.Error(
                    new H2("No issues were selected.") { ID = "message" },
                    new P("This cannot be undone.")
                ),
                new ActionButtonContainer(
                    delete,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
