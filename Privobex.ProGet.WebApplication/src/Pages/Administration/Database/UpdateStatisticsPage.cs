/*
 * Runs a database statistics update from a small modal, warning first that it can take a while.
 */
using Privobex.ProGet.Data;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database;

[ModalPage(Height = 250), CanonicalUrl("/administration/database/update-statistics"), PageTitle("Update Database Statistics")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSystem)]
internal sealed class UpdateStatisticsPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<UpdateStatisticsPage>();

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new InfoBox(InfoBoxType.Warning, "This operation may take a while.  Please do not reload this page, this window will close once it has been completed."),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Update Statistics",
                    async () =>
                    {
                        // The modal closes only after this await, so the window stays open for the
                        // whole update, as the warning tells the user.
                        await DB.Database_UpdateStatsAsync();
                        this.CloseModalWindow(true);
                    }
                )
                {
                    Color = ButtonColor.Blue
                },
                new CloseModalButtonLink()
            )
        );
    }
}
