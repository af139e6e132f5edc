/*
 * Shows a modal confirmation for deleting one webhook, identified by the required WebhookId query
 * argument. The webhook is loaded lazily once and shared. ValidatePrivileges demands
 * Admin_ConfigureProGet for a feed-less or unmatched webhook and Admin_ManageFeed on its feed
 * otherwise. CreateChildControls names the webhook in the prompt, and its Delete button removes it
 * and closes the modal.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.Web.PageFree.SimplePageBase;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Webhooks
{
    [PageTitle("Delete Webhook")]
    [ModalPage(MinimumHeight = 200)]
    [CanonicalUrl("/administration/webhooks/delete")]
    internal sealed class DeleteWebhookPage : ProGetSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Resolved once by scanning Webhooks_GetWebhooks(null) for WebhookId. It is null when no
        /// webhook has that id.
        /// </summary>
        private Lazy<Webhooks_Extended> webhook;

        public DeleteWebhookPage()
        {
            this.webhook = new Lazy<Webhooks_Extended>(() => DB.Webhooks_GetWebhooks(null).FirstOrDefault(h => h.Webhook_Id == this.WebhookId));
        }

        [QueryStringArgument]
        public int WebhookId { get; set; }

        public static string BuildUrl(int webhookId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteWebhookPage>(
                Arg("WebhookId", webhookId)
            );
        }

        public void ValidatePrivileges()
        {
            // An unmatched id falls into the system-level branch, so the page then requires
            // Admin_ConfigureProGet.
            if (this.webhook.Value?.Feed_Id == null)
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.Admin_ConfigureProGet, null);
            else
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.Admin_ManageFeed, this.webhook.Value.Feed_Id);
        }
        protected override void CreateChildControls()
        {
            // With no matching webhook, the modal stays empty and offers no delete button.
            if (this.webhook.Value == null)
                return;

            this.MainContent.Add(
                InfoBox.Warning(
                    "Are you sure you want to delete the ",
                    new B(this.webhook.Value.GetDisplayName()),
                    " webhook?"
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Delete Webhook",
                        () =>
                        {
                            // Deletes by the query id rather than through the loaded record.
                            DB.Webhooks_DeleteWebhook(this.WebhookId);
                            this.CloseModalWindow();
                        }
                    ) { Classes = { "red" } },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
