/*
 * Shows a warning modal whose Update Statistics postback awaits DB.Database_UpdateStatsAsync
 * within the request. The modal closes only after that call returns; the second button closes it
 * without running anything.
 */
using Privobex.ProGet.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database
{
    [CanonicalUrl("/administration/database/update-statistics")]
    [ModalPage(Height = 250)]
    [PageTitle("Update Database Statistics")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewAdministration)]
    internal sealed class UpdateStatisticsPage : ProGetSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgs.HttpArgumentProvider.BuildUrl<UpdateStatisticsPage>();
        }

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, "This operation may take a while.  Please do not reload this page, this window will close once it has been completed."),
                new ActionButtonContainer(
                    new ButtonLinks.PostBackButtonLink(
                        "Update Statistics",
                        async () =>
                        {
                            // CloseModalWindow comes after the await. If the update throws, the
                            // modal is not closed by this handler.
                            await DB.Database_UpdateStatsAsync();
                            this.CloseModalWindow();
                        }) { Color = ButtonLinks.ButtonColor.Primary },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
