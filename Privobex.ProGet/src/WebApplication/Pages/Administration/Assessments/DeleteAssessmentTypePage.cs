/*
 * Shows a modal confirmation for deleting one vulnerability assessment type, chosen by the
 * AssessmentTypeId query-string argument. The page looks up the type so it can show its name, and
 * the Delete button's postback handler deletes that id and closes the modal. When replication
 * pulls assessment types from another instance, a warning is shown and the Delete button is
 * hidden.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Assessments;

[PageTitle("Delete Assessment Type")]
[ModalPage]
[CanonicalUrl("/administration/assessment-types/delete")]
[SecuredTaskRequired(ProGetSecuredTask.ManageService)]
internal sealed class DeleteAssessmentTypePage : ProGetSimplePage
{
    [QueryStringArgument]
    public int AssessmentTypeId { get; set; }

    public static string BuildUrl(int assessmentTypeId) => HttpArgumentProvider.BuildUrl<DeleteAssessmentTypePage>(
        Arg(nameof(AssessmentTypeId), assessmentTypeId));

    protected override void CreateChildControls()
    {
        // The full list is fetched and searched in memory. An unknown id ends the request with
        // HTTP 404 before any control is built.
        var assessmentType = DB.PgvdAssessmentTypes_GetPgvdAssessmentTypes(true).FirstOrDefault(t => t.AssessmentType_Id == this.AssessmentTypeId)
            ?? throw new HttpException(404, "Assessment type not found.");
        // Saving is allowed when assessment replication is off, or when PushChanges is anything
        // other than false. For example, replication enabled with PushChanges false gives false,
        // which shows the warning and hides Delete.
        var canSaveChanges = !ProGetConfig.Replication.VulnAssessmentReplicationEnabled || ProGetConfig.Replication.PushChanges != false;

        this.MainContent.Add(
            new InfoBox(InfoBoxType.Warning, "System replication is configured to pull vulnerability assessment types from another instance of ProGet.  Assessment types cannot created or updated while using this configuration.")
            {
                Visible = !canSaveChanges
            },
            InfoBox.Warning(
                new P(
                    "Are you sure you want to delete the \"",
                    new B(assessmentType.AssessmentType_Name),
                    "\" assessment type? This will reset any vulnerabilities to \"Unassessed\" that have been assessed using this type, and will delete any rules that use it."
                )
            ),
            new ActionButtonContainer(
                new PostBackButtonLink("Delete", () =>
                {
                    // Deletes by the query-string id, not by the loaded record.
                    DB.PgvdAssessmentTypes_DeleteAssessmentType(this.AssessmentTypeId);
                    // Runs only after the delete call returns, so an exception leaves the modal
                    // open.
                    this.CloseModalWindow(true);
                }) { Visible = canSaveChanges },
                new CloseModalButtonLink()
            )
        );
    }
}
