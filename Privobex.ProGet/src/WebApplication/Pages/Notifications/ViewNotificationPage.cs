/*
 * Shows one notification in a modal, rendering its subject as a heading and its body as Markdown.
 * Opening it marks an unread notification as read, so simply viewing the page changes the stored
 * read state.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Notifications;

[ModalPage]
[PageTitle("View Notification")]
[CanonicalUrl("/notifications/view")]
[SecuredTaskRequired(ProGetSecuredTask.FeedView)]
internal sealed class ViewNotificationPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int NotificationId { get; set; }

    public static string BuildUrl(int notificationId) => HttpArgumentProvider.BuildUrl<ViewNotificationPage>(Arg(nameof(NotificationId), notificationId));

    protected override void CreateChildControls()
    {
        // An unknown id ends the request with a 404 before anything is rendered or updated.
        var notification = DB.Notifications_GetNotification(this.NotificationId) ?? throw new HttpException(404, "Notification not found.");

        // The write happens only for unread notifications, so reopening one that is already read
        // makes no database call.
        if (notification.Read_Indicator == false)
        {
            DB.Notifications_SetReadIndicator(notification.Notification_Id, true);
        }

        this.MainContent.Add(
            new H4(notification.Subject_Text),
            new MarkdownTextElement(notification.Body_Text),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
