/*
 * Shows a modal confirmation page that deletes one retention rule, identified by feed id and
 * sequence number. Deletion is offered only while the feed's retention rules are disabled.
 * Otherwise the request goes to the deactivate page, passing the same sequence number with
 * redirectToEdit set. Confirming deletes the rule in the database and closes the modal.
 */
using System;
using Privobex.Data;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Retention
{
    [ModalPage]
    [PageTitle("Delete Feed Retention Rule")]
    [CanonicalUrl("/administration/feeds/retention/delete-rule")]
    [SecuredTaskRequired(ProGetSecuredTask.AllFeeds)]
    internal sealed class DeleteRetentionRulePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public int SequenceNumber { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;
        /// <summary>
        /// Both arguments are required, so callers must already know the rule's sequence number.
        /// </summary>
        public static string BuildUrl(int feedId, int sequenceNumber)
        {
            return HttpArgumentProvider.BuildUrl<DeleteRetentionRulePage>(
                Arg("FeedId", feedId),
                Arg("SequenceNumber", sequenceNumber)
            );
        }

        protected override void CreateChildControls()
        {
            // An unknown feed id throws instead of rendering the page.
            var feed = Feed.GetFeed(this.FeedId) ?? throw new ArgumentException("FeedId");
            // A rule is not deleted while retention is enabled. Returning right after the redirect
            // skips building the confirmation controls.
            if (feed.FeedConfig.RetentionRulesEnabled)
            {
                Context.Response.Redirect(DeactivateRetentionRulesPage.BuildUrl(this.FeedId, this.SequenceNumber, redirectToEdit: true));
                return;
            }

            var deleteButton = new PostBackButtonLink("Delete Rule", () =>
            {
                // The delete runs only when the button posts back, not when the page is first
                // shown.
                DB.FeedRetentionRules_DeleteRule(this.FeedId, this.SequenceNumber);
                // The parent is refreshed after deletion.
                CloseModalWindow(refreshParent: true);
            });

            this.MainContent.Add(
                new P("Are you sure you want to delete this rule?"),
                new ActionButtonContainer(deleteButton, new CloseModalButtonLink())
            );
        }
    }
}
