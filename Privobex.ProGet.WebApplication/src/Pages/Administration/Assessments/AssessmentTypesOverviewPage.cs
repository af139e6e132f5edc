/*
 * Renders the admin list of assessment types, or only a banner and an upgrade notice when the
 * license check at the top fails, in which case the database is never queried. Each type becomes
 * one table row whose name opens the create-or-edit page for its id in a modal. A button below the
 * table opens the same page without an id.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Assessments
{
    [CanonicalUrl("/administration/assessment-types")]
    [PageTitle("Manage Assessment Types")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageLogs)]
    internal sealed class AssessmentTypesOverviewPage : ProGetSimplePage
    {
        /// <summary>
        /// Takes no arguments because the page reads no query-string values.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AssessmentTypesOverviewPage>();

        protected override void CreateChildControls()
        {
            // Returning right after the notice keeps these editions from loading or listing any
            // assessment types.
            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                this.MainContent.Add(
                     new SimpleAdministrationBanner(this.Title),
                     new ContentContainer(
                        InfoBox.Info(new LiteralHtml("This edition of ProGet does not support vulnerability sources. Please visit <a href=\"http://vendor.example/proget?utm_source=proget&utm_medium=product&utm_campaign=proget5\" target=\"_blank\">vendor.example/proget</a> or contact Examplesoft to upgrade to ProGet Enterprise or Basic.", false))
                    )
                );

                return;
            }

            var table = new StyledTable(new StyledTableHeaderRow("Assessment Types", "Expiration (days)", "Package Download", ""));

            var components = DB.AssessmentTypes_GetAssessmentTypes();

            foreach (var c in components)
            {
                // A null Expiration_Days shows as "-", so a type with 30 days shows "30" while one
                // without a limit shows "-". BlockDownload_Indicator picks the block: true renders
                // a success "Blocked" block, false a warning "Not blocked" one.
                table.Rows.Add
                (
                    new StyledTableRow
                    (
                        new ModalHyperLink(new VulnerabilityAssessmentStatus(c)) { Href = CreateOrEditAssessmentTypePage.BuildUrl(c.AssessmentType_Id) },
                        c.Expiration_Days?.ToString() ?? "-",
                        c.BlockDownload_Indicator ? InfoBlock.Success("Blocked") : InfoBlock.Warning("Not blocked"),
                        new ActionButtonContainer(
                            new SmallDeleteButton(DeleteAssessmentTypePage.BuildUrl(c.AssessmentType_Id))
                        )
                    )
                );
            }

            // The banner and container are added only after every row is built, so the table is
            // complete when it joins the page.
            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                new ContentContainer(
                    table,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(CreateOrEditAssessmentTypePage.BuildUrl(), "Create Assessment Type")
                    )
                )
            );
        }
    }
}
