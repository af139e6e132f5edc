/*
 * Renders a modal confirmation for deleting one assessment type, chosen by the AssessmentTypeId
 * query-string argument. CreateChildControls looks the type up, both to show its name in the
 * warning and to fail with a 404 when it is absent. The Delete postback deletes by the same id and
 * then closes the modal.
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Assessments
{
    [PageTitle("Delete Assessment Type")]
    [ModalPage]
    [CanonicalUrl("/administration/assessment-types/delete")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageConfiguration)]
    internal sealed class DeleteAssessmentTypePage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int AssessmentTypeId { get; set; }

        public static string BuildUrl(int assessmentTypeId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteAssessmentTypePage>(Arg(nameof(AssessmentTypeId), assessmentTypeId));
        }

        protected override void CreateChildControls()
        {
            // Lists every assessment type and filters in memory. An unknown id makes
            // FirstOrDefault return null, and the ?? throw turns that into a 404 before any
            // control is built.
            var record = DB.AssessmentTypes_GetAssessmentTypes().FirstOrDefault(t => t.AssessmentType_Id == this.AssessmentTypeId)
                ?? throw new Web.HttpException(404, "Assessment type not found.");

            this.MainContent.Add(
                InfoBox.Warning(
                    new SimpleHtml.P("Are you sure you want to delete the \"", new SimpleHtml.B(record.AssessmentType_Name), "\" assessment type? This will reset any vulnerabilities to \"Unassessed\" that have been assessed using this type, and will delete any rules that use it.")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Delete", () =>
                    {
                        // Deletes by the query-string id, not through the record looked up above.
                        DB.AssessmentTypes_DeleteAssessmentType(this.AssessmentTypeId);

                        this.CloseModalWindow(true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
