/*
 * Renders a modal form that creates a webhook or edits an existing one, either system-level (no
 * feed) or tied to one feed. The optional WebhookId and FeedId query arguments steer every step.
 * ValidatePrivileges chooses which secured task to demand. CreateChildControls builds the feed
 * list from the user's rights and fills the fields from the stored record or from defaults. The
 * Save callback re-checks rights for the feed actually chosen, writes through
 * Webhooks_CreateOrUpdateWebhook and closes the modal.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.Web.PageFree.SimplePageBase;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Webhooks
{
    [PageTitle("Create Webhook")]
    [CanonicalUrl("/administration/webhooks/edit")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 500)]
    internal sealed class CreateOrUpdateWebhookPage : ProGetSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Resolved at most once per page instance by calling Webhooks_GetWebhooks(null) and taking
        /// the entry whose id equals WebhookId. ValidatePrivileges and the edit-mode feed selection
        /// both read it. Its Value is null when WebhookId is null or matches nothing.
        /// </summary>
        private Lazy<Webhooks_Extended> webhook;

        public CreateOrUpdateWebhookPage()
        {
            this.webhook = new Lazy<Webhooks_Extended>(() => DB.Webhooks_GetWebhooks(null).FirstOrDefault(h => h.Webhook_Id == this.WebhookId));
        }

        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? WebhookId { get; set; }

        /// <summary>
        /// Both arguments are optional, like the two query properties. For example,
        /// BuildUrl(feedId: 3) opens the create form already bound to feed 3.
        /// </summary>
        public static string BuildUrl(int? feedId = null, int? webhookId = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrUpdateWebhookPage>(
                Arg("FeedId", feedId),
                Arg("WebhookId", webhookId)
            );
        }

        /// <summary>
        /// When a stored webhook matches, its own Feed_Id decides the check and the query's FeedId
        /// is ignored. FeedId is consulted only when no stored webhook matches.
        /// </summary>
        public void ValidatePrivileges()
        {
            if (this.webhook.Value != null)
            {
                // A webhook without a feed is system-level and needs Admin_ConfigureProGet. One
                // with a feed needs Admin_ManageFeed on that feed.
                if (this.webhook.Value?.Feed_Id == null)
                    WebUserContext.ValidatePrivileges(ProGetSecuredTask.Admin_ConfigureProGet, null);
                else
                    WebUserContext.ValidatePrivileges(ProGetSecuredTask.Admin_ManageFeed, this.webhook.Value.Feed_Id);
            }
            else
            {
                // With no stored webhook and no FeedId, the user is creating a system-level
                // webhook.
                if (this.FeedId == null)
                    WebUserContext.ValidatePrivileges(ProGetSecuredTask.Admin_ConfigureProGet, null);
                else
                    WebUserContext.ValidatePrivileges(ProGetSecuredTask.Admin_ManageFeed, this.FeedId);
            }
        }

        protected override void CreateChildControls()
        {
            var ddlFeed = new SelectList();

            // Only users who may configure ProGet get the empty-valued "(all feeds)" entry, which
            // stands for a webhook with no feed.
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet, null))
                ddlFeed.Items.Add(new SelectListItem("(all feeds)", string.Empty));

            // Each feed is kept only if the user may manage it, and the list is sorted by name.
            // The feed equal to FeedId is preselected.
            ddlFeed.Items.AddRange(
                DB.Feeds_GetFeeds(false)
                .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ManageFeed, f.Feed_Id))
                .OrderBy(f => f.Feed_Name)
                .Select(f => new SelectListItem(f.Feed_Name, f.Feed_Id.ToString(), f.Feed_Id == this.FeedId))
            );

            // An empty list means the user can neither create a system-level webhook nor manage
            // any feed. Only the error is shown and the form is not built.
            if (ddlFeed.Items.Count == 0)
            {
                this.MainContent.Add(InfoBox.Error("You do not have the Admin_ManageFeed permission for any feeds, and do not have the Admin_ConfigureProGet task to create system-level webhooks."));
                return;
            }

            // The feed field is hidden below whenever FeedId is set, so this selection is what
            // Save submits unless edit mode replaces it.
            if (this.FeedId != null)
                ddlFeed.SelectedValue = this.FeedId.ToString();

            // This is only a warning: the form still renders and saves normally.
            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                this.MainContent.Add(
                    InfoBox.Warning(PrivobexDocsLink.Webhooks("Webhooks"), " are not available ProGet free.  Configured webhooks will execute in a dry-run mode.")
                );
            }

            var txtName = new AhTextInput { MaxLength = 50, Placeholder = "default" };
            var ddlEventType = new SelectList(WebhookEventTypes.GetValues().Select(v => new SelectListItem(v, v)));
            var txtTargetUrl = new AhTextInput { MaxLength = 500, Required = true };
            // POST is the default for a new webhook; edit mode overwrites it with the stored
            // method.
            var ddlMethodName = new SelectList(HttpMethods.GetValues().Select(v => new SelectListItem(v, v))) { SelectedValue = "POST" };
            var txtCondition = new AhTextInput { Placeholder = "always runs" };
            var txtHeaders = new AhTextArea { Rows = 5 };
            var txtContent = new AhTextArea { Rows = 5 };
            var chkActive = new AhCheckboxInput { Checked = true };

            if (this.WebhookId != null)
            {
                // Edit mode reloads the webhook through a second query that passes FeedId. A miss
                // turns the request into a 404 instead of showing an empty form.
                var webhook = DB.Webhooks_GetWebhooks(this.FeedId).FirstOrDefault(h => h.Webhook_Id == this.WebhookId);
                if (webhook == null)
                    throw new HttpException(404, "Webhook not found.");

                this.Title = "Edit Webhook";

                // The feed comes from the lazily loaded record. A null Feed_Id maps to the empty
                // "(all feeds)" value.
                ddlFeed.SelectedValue = this.webhook.Value.Feed_Id?.ToString() ?? string.Empty;
                txtName.Value = webhook.Webhook_Name;
                ddlEventType.SelectedValue = webhook.EventType_Name;
                txtTargetUrl.Value = webhook.Target_Url;
                ddlMethodName.SelectedValue = webhook.Method_Name;
                txtCondition.Value = webhook.Condition_Text;
                // Headers and content are stored as UTF-8 bytes and decoded here for editing. Save
                // encodes them back the same way.
                txtHeaders.Value = PrivobexLib.UTF8Encoding.GetString(webhook.Headers_Bytes);
                txtContent.Value = PrivobexLib.UTF8Encoding.GetString(webhook.Content_Bytes);
                // A null Active_Indicator is shown as active.
                chkActive.Checked = webhook.Active_Indicator ?? true;
            }
            else
            {
                // New webhooks start with a JSON content type and a body template built from
                // package-event variables.
                txtHeaders.Value = "Content-Type: application/json";
                txtContent.Value =
@"$ToJson(%(
    feed: $FeedName,
    package: $PackageId,
    version: $PackageVersion,
    hash: $PackageHash,
    packageType: $FeedType,
    event: $WebhookEvent,
    user: $UserName
))";
            }

            // When FeedId came in the query the feed field is hidden, so the webhook stays on that
            // feed.
            this.MainContent.Add(
                new SlimFormField("Feed:", ddlFeed) { Visible = !this.FeedId.HasValue },
                new SlimFormField("Name:", txtName),
                new SlimFormField("Event:", ddlEventType)
                {
                    HelpText = new LiteralHtml("The package-related event within ProGet that triggers the webhook.\r\n<ul>\r\n" +
                        "<li><b>added</b> - package added via client or uploaded via ProGet UI</li>\r\n" +
                        "<li><b>promoted</b> - package promoted to another feed via ProGet UI</li>\r\n" +
                        "<li><b>deployed</b> - package deployed via 'deployment API'; only fires if <i>Feeds.RecordPackageDeployments</i> setting is enabled</li>\r\n" +
                        "<li><b>deleted</b> - package deleted from client or ProGet UI</li>\r\n" +
                        "<li><b>purged</b> - package deleted by ProGet retention policy</li>\r\n" +
                        "</ul>", false)
                },
                new SlimFormField("Url:", txtTargetUrl),
                new SlimFormField("Method:", ddlMethodName),
                new SlimFormField("Condition:", txtCondition)
                {
                    HelpText = new LiteralHtml("The conditional is an optional expression that is evaluated prior to a webhook being invoked. \r\nThis is takes the same format as an <a target=\"_blank\" href=\"http://docs.example/support/documentation/various/execution-engine/otterscript/formal-specification#predicate-statement\">OtterScript predicate expression</a>, \r\nwhich has a standard unary operator (!), equality operators (== and !=), boolean comparison (&& and ||), and parenthesis.", false)
                },
                new SlimFormField("Headers:", txtHeaders)
                {
                    HelpText = "Headers should be entered in standard HTTP format (Name: Value)"
                },
                new SlimFormField("Content:", txtContent),
                new SlimFormField("Active:", chkActive),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Save",
                        () =>
                        {
                            // The posted selection may differ from the feed checked when the page
                            // loaded, so rights are validated again for the value actually
                            // submitted before anything is written.
                            var selectedFeedId = AH.ParseInt(ddlFeed.SelectedValue);
                            if (selectedFeedId == null)
                                WebUserContext.ValidatePrivileges(ProGetSecuredTask.Admin_ConfigureProGet, null);
                            else
                                WebUserContext.ValidatePrivileges(ProGetSecuredTask.Admin_ManageFeed, selectedFeedId);

                            // Name, URL, headers and content are trimmed. An empty condition
                            // becomes null. WebhookId is passed through and is null for a new
                            // webhook.
                            DB.Webhooks_CreateOrUpdateWebhook(
                                selectedFeedId,
                                txtName.Value.Trim(),
                                ddlEventType.SelectedValue,
                                txtTargetUrl.Value.Trim(),
                                ddlMethodName.SelectedValue,
                                AH.NullIf(txtCondition.Value.Trim(), string.Empty),
                                PrivobexLib.UTF8Encoding.GetBytes(txtHeaders.Value.Trim()),
                                PrivobexLib.UTF8Encoding.GetBytes(txtContent.Value.Trim()),
                                chkActive.Checked,
                                this.WebhookId
                            );
                            
                            // The modal closes only after the write call returns.
                            this.CloseModalWindow();
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
