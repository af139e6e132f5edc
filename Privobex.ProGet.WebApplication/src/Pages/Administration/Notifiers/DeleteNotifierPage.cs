/*
 * Shows a modal confirmation page that deletes one notifier, identified by the NotifierId
 * query-string argument. The privilege check looks the notifier up first, so the required
 * privilege depends on whether it belongs to a feed. Nothing is deleted when the page opens; the
 * delete runs only in the red button's postback handler, which then closes the modal.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Notifiers;

[PageTitle("Delete Notifier")]
[ModalPage(MinimumHeight = 200)]
[CanonicalUrl("/administration/notifiers/delete")]
internal sealed class DeleteNotifierPage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int NotifierId { get; set; }

    public static string BuildUrl(int notifierId)
    {
        return HttpArgumentProvider.BuildUrl<DeleteNotifierPage>(Arg("NotifierId", notifierId));
    }

    public void ValidatePrivileges()
    {
        // The null-conditional gives null both when no notifier matches the ID and when its
        // Feed_Id is null, and both cases fall to the global admin check below. Only a notifier
        // with a feed is checked against that feed's notifier privilege.
        var feedId = DB.Notifiers_GetNotifier(this.NotifierId)?.Feed_Id;
        if (feedId == null)
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.Admin_ConfigureProGet);
        else
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.Feeds_ManageNotifiers, feedId);
    }

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            InfoBox.Warning("Are you sure you want to delete this notifier?"),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Delete Notifier",
                    () =>
                    {
                        // This runs only when the "Delete Notifier" button posts back, after
                        // ValidatePrivileges has picked the privilege for this same NotifierId.
                        DB.Notifiers_DeleteNotifier(this.NotifierId);
                        this.CloseModalWindow(true);
                    }
                )
                {
                    Classes = { "red" }
                },
                new CloseModalButtonLink()
            )
        );
    }
}
