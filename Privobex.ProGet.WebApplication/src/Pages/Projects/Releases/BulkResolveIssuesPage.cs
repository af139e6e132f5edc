/*
 * Resolves several issues of one release and records a single release comment listing them. A
 * client-side script copies the issue sequences selected in the parent window's 'issues' table
 * into a hidden input. On postback, each entry that parses as an integer is resolved for the
 * ProjectReleaseId from the query string and collected. One comment is then written summarizing
 * the collected sequences, plus the optional text from the comment box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases
{
    /// <summary>
    /// Unlike the other release pages here, this one is marked with the ReportBugs task rather than
    /// ManageFeedPackages.
    /// </summary>
    [ModalPage]
    [PageTitle("Bulk Resolve Issues")]
    [CanonicalUrl("/projects/releases/issues/bulk-resolve")]
    [SecuredTaskRequired(ProGetSecuredTask.ReportBugs)]
    internal sealed class BulkResolveIssuesPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int ProjectReleaseId { get; set; }

        public static string BuildUrl(int projectReleaseId) => HttpArgumentProvider.BuildUrl<BulkResolveIssuesPage>(Arg(nameof(ProjectReleaseId), projectReleaseId));

        protected override void CreateChildControls()
        {
            var hdnIssueSequences = new AhHiddenInput { ID = "ids" };

            #region client-side script
            HeadContent.Add(
                new JavascriptBlock("$(function(){" +
                   "var ids = parent.AhTable.GetValues('issues');" +
                   "if (ids.length) {" +
                        "$('#message').html('This will resolve ' + ids.length + ' issues.');" +
                        "$('#ids').val(ids);" +
                   "}" +
                "});")
            );
            #endregion

            var txtComment = new AhTextArea();
            
            var resolve = new PostBackButtonLink("Resolve Issues",
                async () =>
                {
                    // Only sequences that parsed are collected, so the summary lists exactly the
                    // issues passed to the resolve call.
                    var resolvedIssues = new List<int>();

                    foreach (var textIssueSeq in hdnIssueSequences.Value.Split(','))
                    {
                        if (int.TryParse(textIssueSeq, out int issueSequence))
                        {
                            // The two trailing arguments are passed as null; the user's text is
                            // not stored per issue but once, in the release comment written below.
                            await DB.Projects_ResolveReleaseIssueAsync(ProjectReleaseId, issueSequence, null, null);
                            resolvedIssues.Add(issueSequence);
                        }
                    }

                    // For sequences 3 and 7 the text begins "Resolved issues (#3, #7)", followed
                    // by a part built from ": " and the comment box text. The comment is written
                    // even if no sequence parsed, which gives "Resolved issues ()".
                    await DB.Projects_CreateOrUpdateReleaseCommentAsync(
                        projectReleaseId: ProjectReleaseId, 
                        comment: "Resolved issues (" + string.Join(", ", resolvedIssues.Select(seq => $"#{seq}")) + ")" + AH.NullIf(": " + txtComment.Value, ": ")
                    ).ConfigureAwait(false);

                    CloseModalWindow(true);
                }
            );

            AhControls.Add(MainContent,
                hdnIssueSequences,

                InfoBox.Info(
                    new H2("Bulk Resolve Issues"),
                    new P("No issues were selected.") { ID = "message" }
                ),
                
                new SlimFormField("Comment:", txtComment),

                new ActionButtonContainer(
                    resolve,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
