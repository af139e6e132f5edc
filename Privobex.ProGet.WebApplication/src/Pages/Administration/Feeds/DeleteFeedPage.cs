/*
 * Shows a modal warning that asks an admin to confirm deleting one feed, identified by the
 * required FeedId in the query string. The feed is loaded when the page builds its controls, so
 * its name can label the prompt. Clicking the confirm button deletes the feed, invalidates the
 * package context for that name, clears the user cache and closes the modal back to the feeds
 * overview.
 */
#pragma warning disable 649
using Privobex.Data;
using static Privobex.ProGet.Data.StoredProcs;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Packages;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Web;
using System.Web.UI;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds
{
    [CanonicalUrl("/administration/feeds/delete-feed")]
    [PageTitle("Delete Feed")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageFeeds)]
    [ModalPage]
    internal sealed class DeleteFeedPage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// The interface expects a nullable id, so this maps it to the required non-nullable query
        /// argument.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Builds a url for deleting the specified feed.
        /// </summary>
        public static string BuildUrl(int feedId)
        {
            return BuildBaseUrl<DeleteFeedPage>(
                Arg(nameof(FeedId), feedId)
            );
        }

        protected override void CreateChildControls()
        {
            // Loaded before any delete, so the feed name is still available to the click handler
            // after the row is gone.
            var feed = Feeds_GetFeed(this.FeedId, null).Execute();

            this.AdditionalHeadContent.Add(
                new StyleBlock("#BodyContainer .main-content { padding-top: 10px; } .info-box { margin-bottom: 20px; } a.button { margin-right: 20px; }")
            );

            var deleteButton = new PostBackButtonLink
            {
                InnerText = "Yes, Delete Feed"
            };

            // Runs on postback only when the confirm button is clicked; opening the page never
            // deletes anything.
            deleteButton.Click += (s, e) =>
            {
                Feeds_DeleteFeed(this.FeedId).Execute();

                // Uses the name read before deletion, since the feed can no longer be looked up by
                // id at this point.
                PackageContext.Invalidate(feed.Feed_Name);
                WebUserContext.ClearCache();

                this.CloseModalWindow(FeedsOverviewPage.BuildUrl());
            };

            this.MainContent.Add(
                new InfoBox(InfoBox.InfoBoxTypes.Warning,
                    new P(new LiteralControl(string.Format("Are you sure you want to delete <b>{0}</b>? <br /><br /> This cannot be undone.", HttpUtility.HtmlEncode(feed.Feed_Name))))
                ),
                new ActionButtonContainer(
                    deleteButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
