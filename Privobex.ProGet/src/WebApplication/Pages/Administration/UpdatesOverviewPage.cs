/*
 * Shows a modal form with a single drop-down for the update-check policy, preselected from the
 * stored ProGet configuration value. Save writes the chosen option's value back to that setting
 * and then closes the modal. The other button closes the modal without writing anything.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration;

[CanonicalUrl("/administration/updates")]
[ModalPage]
[PageTitle("ProGet Updates")]
[SandboxProhibited]
[SecuredTaskRequired(ProGetSecuredTask.ManageAllSettings)]
internal sealed class UpdatesOverviewPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<UpdatesOverviewPage>();

    protected override void CreateChildControls()
    {
        // Display text and stored value differ. For example, "All Releases" is stored as
        // "Maintenance", so the setting only ever holds one of these three values.
        var ddlPolicy = new Select(
            new Option("All Releases", "Maintenance"),
            new Option("Major Releases", "Major"),
            new Option("Disabled", "Disabled")
        )
        {
            SelectedValue = ProGetConfig.Updates.CheckPolicy
        };

        this.MainContent.Add(
           new SlimFormField(
               "Update checking:",
               ddlPolicy
           ),
           new ActionButtonContainer(
                new PostBackButtonLink(
                    text: "Save",
                    onClick: () =>
                    {
                        // The write happens before the modal is closed, so the setting is saved by
                        // the time the window goes away.
                        ProGetConfig.Updates.CheckPolicy = ddlPolicy.SelectedValue;
                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
