/*
 * Shows a modal explaining what a vacuum and analyze does. Its postback awaits
 * DatabaseMan.VacuumAndAnalyzeAsync within the request and closes the modal once the call returns;
 * the other button closes it without running anything.
 */
using Privobex.ProGet.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database
{
    [CanonicalUrl("/administration/database/vacuum")]
    [ModalPage]
    [PageTitle("Vacuum & Analyze Database")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewAdministration)]
    internal sealed class VacuumDatabasePage : ProGetSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgs.HttpArgumentProvider.BuildUrl<VacuumDatabasePage>();
        }

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                InfoBox.Info(
                    new P("Running a vacuum and analyze will reclaim wasted space and potentially improve query performance of large tables. \nThis is a potentially time and resource intensive operation depending on the size of your database.")),
                new ActionButtonContainer(
                    new ButtonLinks.PostBackButtonLink(
                        "Run Vacuum & Analyze",
                        async () =>
                        {
                            // No cancellation token is passed, and the modal closes only when the
                            // operation has finished. If it throws, the close is never reached.
                            await DatabaseMan.VacuumAndAnalyzeAsync();
                            this.CloseModalWindow();
                        }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
